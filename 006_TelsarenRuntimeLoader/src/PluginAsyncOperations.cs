/*
 * Admits plugin async calls and hands the caller a Telsaren task at once, returned as a Value,
 * then completes that task when the provider's .NET Task finishes. Begin refuses work after
 * Shutdown or at the admission cap. It then creates the task on one of two paths: the legacy VM
 * path, or the native-operation path used when LegacyVm is not a VM. Finally it either starts the
 * work or queues it behind the receiver's in-flight operation. StartOperation runs the provider
 * delegate and attaches a continuation, and OnProviderCompleted classifies the outcome and routes
 * it to the owning thread. Release undoes the admission and starts the next queued operation.
 * _gate guards _receivers, _compiledOperations, _admitted, _stopped and each operation's Admitted
 * and Abandoned flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telsaren.Runtime.Abstractions;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.Runtime.Loader;

/// <summary>
/// Converts a provider's raw .NET Task into the Telsaren program's shared task.
/// By default, work on one receiver is admitted FIFO, so two Telsaren tasks never
/// run provider work on the same receiver at once; an explicitly concurrent
/// method starts provider work without that serialization.
///
/// All VM coordination remains on the owning execution thread; provider
/// continuations only record completion and ask that thread to apply the
/// terminal outcome.
/// </summary>
internal sealed class PluginAsyncOperations
{
    /// <summary>
    /// Begin throws once _admitted reaches this count, so with 1024 operations admitted the next
    /// Begin fails until Release or CloseHostScope lowers the count.
    /// </summary>
    internal const int MaxAdmittedOperations = 1024;
    /// <summary>
    /// Per-receiver FIFO state for serialized operations, keyed in _receivers by the receiver
    /// wrapper; the entry is removed once nothing is pending or in flight.
    /// </summary>
    private sealed class ReceiverState
    {
        /// <summary>
        /// The operation whose provider work is currently running, or null
        /// when none is.
        /// </summary>
        public PendingOperation? InFlight;
        /// <summary>
        /// Counts this receiver's serial operations that are admitted but not yet released, both in
        /// flight and queued; HasPendingSerialWork reports true while it is above zero.
        /// </summary>
        public int SerialPending;
        public required Queue<PendingOperation> Waiting { get; init; } = new();
    }

    /// <summary>
    /// State of one admitted call, shared by the start, completion, release and host-scope cleanup
    /// paths.
    /// </summary>
    private sealed class PendingOperation
    {
        /// <summary>
        /// Set only on the native-operation path; whether it is null decides how the operation is
        /// cancelled, failed and released.
        /// </summary>
        public IExecutionNativeOperation? NativeOperation;
        /// <summary>
        /// Hold returned by HoldWrapperForNativeWork; it is disposed when the start fails or after
        /// the provider continuation has run.
        /// </summary>
        public IDisposable? NativeWrapperUse;
        public required Func<TelsarenAsyncRunner, Task> StartWork { get; init; }
        public required ProviderSettle Settle { get; init; }
        public required string Context { get; init; }
        /// <summary>
        /// True only when there is a receiver wrapper and the method asked for SerialPerInstance;
        /// every other call starts immediately without queueing.
        /// </summary>
        public required bool Serial { get; init; }
        public object? ReceiverWrapper { get; init; }
        /// <summary>
        /// Host scope captured at Begin; CloseHostScope abandons exactly the operations whose scope
        /// matches.
        /// </summary>
        public required long HostScope { get; init; }
        /// <summary>
        /// True from the count increment in Begin until Release or CloseHostScope clears it, which
        /// keeps _admitted and SerialPending from being decremented twice.
        /// </summary>
        public bool Admitted;
        /// <summary>
        /// Set under the gate by CloseHostScope; posted starts and settlements check it and drop
        /// the operation.
        /// </summary>
        public bool Abandoned;
        private int _settled;
        public TelsarenTask Task { get; set; } = null!;
        public Value ReceiverValue { get; init; } = Value.Nothing();

        /// <summary>
        /// Only the first caller gets true, so a start failure and a provider completion cannot
        /// both settle the same operation.
        /// </summary>
        public bool TryMarkSettled() => Interlocked.Exchange(ref _settled, 1) == 0;
    }

    private readonly PluginLoadState _state;
    private readonly object _gate = new();
    private readonly Dictionary<object, ReceiverState> _receivers = new();
    /// <summary>
    /// Holds native-path operations only, so Shutdown and CloseHostScope can reach work that is not
    /// queued per receiver.
    /// </summary>
    private readonly HashSet<PendingOperation> _compiledOperations = new();
    private int _admitted;
    private bool _stopped;

    public PluginAsyncOperations(PluginLoadState state)
    {
        _state = state;
    }

    public Value Begin(
        object? receiverWrapper,
        Value receiverValue,
        TelsarenAsyncConcurrency concurrency,
        Func<TelsarenAsyncRunner, Task> startWork,
        ProviderSettle settle,
        string context)
    {
        // Refusal is checked before any task or VM resource exists, so a throw here leaves nothing
        // to undo.
        lock (_gate)
        {
            if (_stopped)
            {
                throw new RuntimeError(
                    "Plugin async operation " + context +
                    " was refused because its runtime has ended.",
                    SourceLocation.None,
                    ErrorCategory.General);
            }
            if (_admitted >= MaxAdmittedOperations)
            {
                throw new RuntimeError(
                    $"Plugin async operation {context} was rejected because " +
                    $"this application already holds the maximum of {MaxAdmittedOperations} " +
                    "admitted plugin operations; await or cancel in-flight " +
                    "work before starting more (diagnostic OBP9019).",
                    SourceLocation.None,
                    ErrorCategory.General);
            }
        }
        var operation = new PendingOperation
        {
            StartWork = startWork,
            Settle = settle,
            Context = context,
            Serial = receiverWrapper is not null &&
                     concurrency == TelsarenAsyncConcurrency.SerialPerInstance,
            ReceiverWrapper = receiverWrapper,
            ReceiverValue = receiverValue,
            HostScope = _state.CurrentHostScope
        };
        // Legacy path: the task is created, the VM's pending-op count is raised and the receiver
        // value is retained; Release or CloseHostScope reverses each step.
        if (_state.LegacyVm is Telsaren.VM.VM legacyVm)
        {
            // Create the shared task on the VM thread, ahead of provider work.
            operation.Task = legacyVm.CreateTaskForHost();
            legacyVm.RegisterPendingAsyncOp();
            if (receiverWrapper is not null)
            {
                _state.Execution.RetainValue(receiverValue);
            }
        }
        else
        {
            // Native path: the native operation takes the receiver value and is given Release as
            // its callback, so releasing this operation is left to it.
            operation.NativeOperation = _state.Execution.BeginNativeOperation(
                new ReadOnlySpan<Value>(in receiverValue),
                () => Release(operation));
            operation.Task = operation.NativeOperation.BorrowedTask.AsTask;
        }
        bool startNow = true;
        lock (_gate)
        {
            _admitted++;
            operation.Admitted = true;
            if (operation.NativeOperation is not null)
            {
                _compiledOperations.Add(operation);
            }

            if (operation.Serial)
            {
                if (!_receivers.TryGetValue(receiverWrapper!, out ReceiverState? state))
                {
                    state = _receivers[receiverWrapper!] = new ReceiverState
                    {
                        Waiting = new Queue<PendingOperation>()
                    };
                }

                state.SerialPending++;
                // Checking the queue as well as the in-flight slot keeps FIFO order: if A is in
                // flight and B waits, a new C queues behind B.
                if (state.InFlight is null && state.Waiting.Count == 0)
                {
                    state.InFlight = operation;
                }
                else
                {
                    state.Waiting.Enqueue(operation);
                    startNow = false;
                }
            }
        }

        if (startNow)
        {
            // Provider work starts outside the gate because StartWork runs provider code.
            StartOperation(operation);
        }
        return Value.Task(operation.Task);
    }

    /// <summary>
    /// True while the receiver wrapped for the given object has admitted
    /// serialized plugin work that has not yet been released. Concurrent or
    /// non-plugin objects report false.
    /// </summary>
    public bool HasPendingSerialWork(TelsarenInstance instance)
    {
        // An object without a wrapper cannot have serial work, so it reports false without taking
        // the gate.
        if (!_state.Wrappers.TryGetValue(instance, out object? receiver))
        {
            return false;
        }
        lock (_gate)
        {
            return _receivers.TryGetValue(receiver, out ReceiverState? state)
                && state.SerialPending > 0;
        }
    }

    /// <summary>
    /// Abandons and cancels every queued or in-flight operation admitted
    /// under the given host scope.
    /// </summary>
    public void CloseHostScope(long scope)
    {
        // Candidates are collected and bookkept under the gate, and cancellation runs after it is
        // released.
        var abandoned = new List<PendingOperation>();
        var resumed = new List<PendingOperation>();
        lock (_gate)
        {
            foreach (ReceiverState state in _receivers.Values)
            {
                CollectAbandoned(state.InFlight, scope, abandoned);
                foreach (PendingOperation operation in state.Waiting)
                {
                    CollectAbandoned(operation, scope, abandoned);
                }
            }
            // A native serial operation can sit both in a receiver and in this set;
            // CollectAbandoned skips it the second time because Abandoned is already set.
            foreach (PendingOperation operation in _compiledOperations)
            {
                CollectAbandoned(operation, scope, abandoned);
            }
            foreach (PendingOperation operation in abandoned)
            {
                // Only legacy operations are un-counted here; native ones stay admitted until
                // Release runs through their native operation.
                if (operation.NativeOperation is null && operation.Admitted)
                {
                    operation.Admitted = false;
                    _admitted--;
                    if (operation.ReceiverWrapper is not null)
                    {
                        if (operation.Serial &&
                            _receivers.TryGetValue(operation.ReceiverWrapper, out ReceiverState? state))
                        {
                            state.SerialPending--;
                            if (ReferenceEquals(state.InFlight, operation))
                            {
                                state.InFlight = null;
                            }
                        }
                        _state.Execution.ReleaseValue(operation.ReceiverValue);
                    }
                }
            }
            // The queue is rebuilt without abandoned entries; ToArray allows the receiver to be
            // removed from the dictionary during the loop.
            foreach (KeyValuePair<object, ReceiverState> entry in _receivers.ToArray())
            {
                ReceiverState state = entry.Value;
                List<PendingOperation> kept = state.Waiting.Where(w => !w.Abandoned).ToList();
                state.Waiting.Clear();
                foreach (PendingOperation waiting in kept)
                {
                    state.Waiting.Enqueue(waiting);
                }
                // If the abandoned operation held the in-flight slot, the next survivor takes it
                // and is started later.
                if (state.InFlight is null && state.Waiting.Count > 0)
                {
                    state.InFlight = state.Waiting.Dequeue();
                    resumed.Add(state.InFlight);
                }
                if (state.SerialPending <= 0 && state.InFlight is null)
                {
                    _receivers.Remove(entry.Key);
                }
            }
        }
        foreach (PendingOperation next in resumed)
        {
            // Each resumed start is posted to the owning thread and dropped if shutdown or a later
            // scope close happened meanwhile.
            _state.Post(_ =>
            {
                lock (_gate)
                {
                    if (_stopped || next.Abandoned)
                    {
                        return;
                    }
                }
                StartOperation(next);
            });
        }

        foreach (PendingOperation operation in abandoned)
        {
            if (operation.ReceiverWrapper is not null)
            {
                _state.QuiesceReceiver(operation.ReceiverWrapper);
            }
            try
            {
                // Native cancellation is posted to the owning thread; the legacy task is cancelled
                // directly.
                if (operation.NativeOperation is { } native)
                {
                    _state.Post(_ => native.Cancel());
                }
                else
                {
                    operation.Task.Cancel();
                }
            }
            catch
            {
                // Provider cleanup cannot unwind the current host call.
            }
            // This balances RegisterPendingAsyncOp from Begin; Release returns early for these
            // operations because Admitted was cleared above, so the count drops once.
            if (_state.LegacyVm is Telsaren.VM.VM legacyVm)
            {
                legacyVm.CompletePendingAsyncOp();
            }
        }
    }

    private static void CollectAbandoned(
        PendingOperation? operation,
        long scope,
        List<PendingOperation> abandoned)
    {
        // Skipping already-abandoned operations keeps an operation from being listed twice.
        if (operation is null ||
            operation.Abandoned ||
            operation.HostScope != scope)
        {
            return;
        }
        operation.Abandoned = true;
        abandoned.Add(operation);
    }

    /// <summary>
    /// Only native operations are cancelled here; any later legacy settlement is dropped by the
    /// _stopped checks.
    /// </summary>
    public void Shutdown()
    {
        PendingOperation[] compiled;
        lock (_gate)
        {
            _stopped = true;
            compiled = _compiledOperations.ToArray();
        }
        foreach (PendingOperation operation in compiled)
        {
            // Cancel on the owning thread; later provider completions are
            // ignored once stopped.
            _state.Post(_ => operation.NativeOperation!.Cancel());
        }
    }

    private void StartOperation(PendingOperation operation)
    {
        Task providerTask;
        try
        {
            operation.NativeWrapperUse = _state.HoldWrapperForNativeWork(
                operation.ReceiverWrapper);
            // Provider actions queued through the runner go through ScheduleProviderAction, so
            // they use the host scheduler when one exists.
            var runner = new TelsarenAsyncRunner(action =>
                ScheduleProviderAction(operation.Context, action));
            providerTask = operation.StartWork(runner)
                ?? throw new InvalidOperationException("The start delegate returned no provider task.");
        }
        catch (Exception exception) when (exception is IExecutionControlSignal)
        {
            // Execution control signals release the hold and propagate without settling the
            // operation.
            operation.NativeWrapperUse?.Dispose();
            throw;
        }
        catch (Exception exception)
        {
            operation.NativeWrapperUse?.Dispose();
            // Other start failures fault the task, unless the operation has already been settled.
            if (operation.TryMarkSettled())
            {
                FaultAndRelease(operation, Translate(exception, operation.Context));
            }
            return;
        }

        // The continuation runs asynchronously on the default scheduler, and it disposes the
        // wrapper hold whatever the outcome.
        providerTask.ContinueWith(
            completed =>
            {
                try
                {
                    OnProviderCompleted(operation, completed);
                }
                finally
                {
                    operation.NativeWrapperUse?.Dispose();
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.RunContinuationsAsynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Runs off the owning thread; it only classifies the result and posts the work that applies
    /// it.
    /// </summary>
    private void OnProviderCompleted(PendingOperation operation, Task completed)
    {
        if (!operation.TryMarkSettled())
        {
            return;
        }
        lock (_gate)
        {
            if (_stopped || operation.Abandoned)
            {
                return;
            }
        }

        ProviderOutcome outcome;
        if (completed.IsCompletedSuccessfully)
        {
            outcome = ProviderOutcome.Succeeded;
        }
        else if (completed.IsFaulted &&
                 completed.Exception.GetBaseException() is OperationCanceledException)
        {
            outcome = ProviderOutcome.Cancelled;
        }
        else if (completed.IsFaulted)
        {
            outcome = ProviderOutcome.Faulted;
        }
        else
        {
            outcome = ProviderOutcome.Cancelled;
        }

        if (operation.NativeOperation is { } native)
        {
            // Result conversion runs on the owning thread, posted as an event
            // for the paused entry.
            if (outcome == ProviderOutcome.Succeeded)
            {
                // Settle converts the result on the owning thread inside the posted delegate, and
                // a non-control exception it throws becomes a RuntimeError.
                native.PostResult(execution =>
                {
                    try
                    {
                        return operation.Settle(outcome, completed);
                    }
                    catch (Exception exception)
                        when (exception is not IExecutionControlSignal)
                    {
                        throw Translate(exception, operation.Context);
                    }
                });
            }
            else if (outcome == ProviderOutcome.Cancelled)
            {
                native.PostCancellation();
            }
            else
            {
                native.PostFailure(Translate(completed.Exception.GetBaseException(), operation.Context));
            }
            return;
        }

        // Legacy operations settle through a posted SettleOnVmThread.
        _state.Post(_ => SettleOnVmThread(operation, outcome, completed));
    }

    private void SettleOnVmThread(
        PendingOperation operation,
        ProviderOutcome outcome,
        Task completed)
    {
        // Shutdown or abandonment may have happened between the post and this run, so the flags
        // are checked again.
        lock (_gate)
        {
            if (_stopped || operation.Abandoned)
            {
                return;
            }
        }

        switch (outcome)
        {
            case ProviderOutcome.Succeeded:
                Value settled;
                try
                {
                    settled = operation.Settle(outcome, completed);
                }
                catch (Exception exception)
                    when (exception is not IExecutionControlSignal)
                {
                    // A Settle failure faults the task instead of completing it, and
                    // FaultAndRelease also releases it.
                    FaultAndRelease(
                        operation,
                        Translate(exception, operation.Context));
                    return;
                }
                // Retain the result for the task's storage before completing it.
                _state.VM.RetainValueForNativeStorage(settled);
                operation.Task.Complete(settled);
                break;
            case ProviderOutcome.Cancelled:
                operation.Task.Cancel();
                break;
            default:
                operation.Task.Fault(Translate(
                    completed.Exception.GetBaseException(),
                    operation.Context));
                break;
        }
        // Every legacy outcome releases the admission and hands the receiver to the next queued
        // operation.
        Release(operation);
    }

    private void FaultAndRelease(
        PendingOperation operation,
        RuntimeError error)
    {
        // On the native path, failing the native operation is left to handle the release.
        if (operation.NativeOperation is { } native)
        {
            native.Fail(error);
            return;
        }
        operation.Task.Fault(error);
        Release(operation);
    }

    private void Release(PendingOperation operation)
    {
        PendingOperation? next = null;
        lock (_gate)
        {
            // Release can be reached more than once, or after CloseHostScope; only the first call
            // while admitted does anything.
            if (!operation.Admitted)
            {
                return;
            }
            operation.Admitted = false;
            _compiledOperations.Remove(operation);
            _admitted--;
            if (operation.ReceiverWrapper is not null)
            {
                if (operation.Serial &&
                    _receivers.TryGetValue(operation.ReceiverWrapper, out ReceiverState? state))
                {
                    state.SerialPending--;
                    if (ReferenceEquals(state.InFlight, operation))
                    {
                        state.InFlight = null;
                        // The in-flight slot passes directly to the next waiting operation, so no
                        // later Begin can overtake it.
                        if (state.Waiting.Count > 0)
                        {
                            next = state.Waiting.Dequeue();
                            state.InFlight = next;
                        }
                    }
                    if (state.SerialPending <= 0 && state.InFlight is null)
                    {
                        _receivers.Remove(operation.ReceiverWrapper);
                    }
                }
                // Compiled operations leave the receiver to their native operation.
                if (operation.NativeOperation is null)
                {
                    _state.Execution.ReleaseValue(operation.ReceiverValue);
                }
            }
        }
        if (_state.LegacyVm is Telsaren.VM.VM retryVm)
        {
            retryVm.CompletePendingAsyncOp();
        }
        if (next is not null)
        {
            // A legacy successor starts directly; a native successor is posted and rechecked
            // against _stopped and Abandoned first.
            if (operation.NativeOperation is null)
            {
                StartOperation(next);
            }
            else
            {
                _state.Post(_ =>
                {
                    lock (_gate)
                    {
                        if (_stopped || next.Abandoned)
                        {
                            return;
                        }
                    }
                    StartOperation(next);
                });
            }
        }
    }

    /// <summary>
    /// When the host has a blocking-operation scheduler, a refused action throws OBP9021; otherwise
    /// the action runs with Task.Run.
    /// </summary>
    private void ScheduleProviderAction(string context, Action action)
    {
        IBlockingOperationScheduler? scheduler = _state.Execution.BlockingOperationScheduler;
        if (scheduler is not null)
        {
            if (!scheduler.TrySchedule(action))
            {
                throw new RuntimeError(
                    "Plugin async operation " + context +
                    " was refused because the host's blocking-operation " +
                    "scheduler is saturated; retry when in-flight provider " +
                    "work settles (diagnostic OBP9021).",
                    SourceLocation.None,
                    ErrorCategory.General);
            }
            return;
        }
        Task.Run(action);
    }

    /// <summary>
    /// A RuntimeError passes through unchanged; anything else becomes a message such as "Plugin
    /// async operation X failed: IOException: ...".
    /// </summary>
    private static RuntimeError Translate(Exception exception, string context)
    {
        if (exception is RuntimeError runtime)
        {
            return runtime;
        }

        return new RuntimeError(
            $"Plugin async operation {context} failed: " +
            $"{exception.GetType().Name}: {exception.Message}",
            SourceLocation.None);
    }
}
