/*
 * Creates the VM's built-in runtime classes, reports runtime errors, moves execution state between
 * the VM's shared arrays and fibres, and keeps reference counts for task failures and
 * event-handler lists. A fibre's stack, frames and handlers live in the VM's arrays while it runs.
 * SaveStateToFibre and LoadStateFromFibre copy them out and back in without retaining, so
 * ownership of those references moves with the copy. Fibres resumed from other threads are queued
 * and later run by ProcessReadyFibres, which first sets aside any interrupted execution and
 * restores it afterwards. The ARC helpers keep reference counts in step with every copy, handover
 * and replacement.
 */
using System.Runtime.CompilerServices;
using Telsaren.Compiler;

namespace Telsaren.VM;

public partial class VM : IDebugInspection, IDebugExecution
{
    private TelsarenClass DefineRuntimeExceptionSubclass(string name, TelsarenClass? superclass = null)
    {
        var klass = new TelsarenClass(name);
        // With no superclass given, the class derives from the runtime exception class. Being
        // permanent keeps it out of reference counting, and any existing global of the same name
        // is replaced.
        klass.InheritFrom(superclass ?? _runtimeExceptionClass!);
        _arc.MarkPermanent(klass);
        _globals[name] = Value.Class(klass);
        return klass;
    }

    // Defines a permanent abstract class binding under `name`. Used for built-in
    // bound-list markers like `UniqueList` and `PersistedList`.
    private void DefinePermanentSentinel(string name)
    {
        var klass = new TelsarenClass(name) { IsAbstract = true };
        _arc.MarkPermanent(klass);
        _globals[name] = Value.Class(klass);
    }

    // Defines a permanent abstract value-type sentinel under `name` that conforms to
    // `Comparable`. Used for built-ins like `Currency`/`Duration`/`Decimal` whose
    // user-side instances are the tagged VmKind.Currency/Duration/Decimal value types.
    private TelsarenClass DefineValueTypeSentinel(string name, TelsarenClass comparable)
    {
        var klass = new TelsarenClass(name)
        {
            IsAbstract = true,
            IsValueTypeSentinel = true,
        };
        // Adding `Comparable` to the interfaces lets the sentinel pass conformance checks even
        // though it is abstract and never instantiated.
        klass.Interfaces.Add(comparable);
        _arc.MarkPermanent(klass);
        _globals[name] = Value.Class(klass);
        return klass;
    }

    private void DefineCurrencySentinel(TelsarenClass comparable)
        => _currencyClass = DefineValueTypeSentinel("Currency", comparable);

    private void DefineDurationSentinel(TelsarenClass comparable)
        => _durationClass = DefineValueTypeSentinel("Duration", comparable);

    private void DefineDecimalSentinel(TelsarenClass comparable)
        => _decimalClass = DefineValueTypeSentinel("Decimal", comparable);

    private static bool IsValueTypeSentinel(TelsarenClass klass) => klass.IsValueTypeSentinel;

    private void DefinePermanentModule(string name)
    {
        var klass = new TelsarenClass(name)
        {
            IsAbstract = true,
            IsModule = true
        };
        _arc.MarkPermanent(klass);
        _globals[name] = Value.Class(klass);
    }

    /// <summary>
    /// Single entry point for runtime-error reporting. Captures the error, caches its
    /// call stack, and notifies any attached debugger (pauses while inspectable).
    /// Used by both compile-path and effect-path failures so the experience is uniform.
    /// </summary>
    private void ReportRuntimeError(RuntimeError error)
    {
        // The origin call stack is set only when absent, so the stack seen where the error was
        // first raised is kept if the error is reported again higher up.
        PreserveRuntimeErrorOrigin(error);
        _lastError = error;
        _lastErrorCallStack = error.OriginCallStack;
        NotifyDebuggerOfException(error);
    }

    private RuntimeError CreateInternalTypeMismatchError(InvalidCastException exception)
    {
        var location = SourceLocation.None;
        // With no active frame the location stays None. Otherwise the top frame's IP is taken one
        // back, to the instruction being executed, and clamped at 0 so an IP of 0 cannot give -1.
        if (_fp > 0)
        {
            var frame = _frames[_fp - 1];
            location = GetSourceLocation(frame.Chunk, Math.Max(0, frame.IP - 1));
        }

        return new RuntimeError(
            "Internal VM type mismatch: " + exception.Message,
            location,
            ErrorCategory.TypeMismatch);
    }

    private void PreserveRuntimeErrorOrigin(RuntimeError error)
    {
        error.OriginCallStack ??= GetCallStack().ToArray();
    }

    private void NotifyDebuggerOfException(RuntimeError error)
    {
        PreserveRuntimeErrorOrigin(error);

        // WasReportedToDebugger keeps the debugger from being told twice about one error, for
        // example when ReportRuntimeError runs after an earlier notification. The pause depth is
        // raised only around the callback, and the finally block restores it even if the debugger
        // throws.
        if (Debugger == null || error.WasReportedToDebugger) return;
        error.WasReportedToDebugger = true;
        _debuggerPauseDepth++;
        try
        {
            Debugger.OnException(this, error);
        }
        finally
        {
            _debuggerPauseDepth--;
        }
    }

    private void SaveStateToFibre(TelsarenFibre fibre)
    {
        // Only copy the used portion of the stack
        if (fibre.Stack.Length <= _sp) Array.Resize(ref fibre.Stack, _sp + 1);
        if (fibre.Frames.Length < _fp) Array.Resize(ref fibre.Frames, _fp);
        if (fibre.Handlers.Length < _handlerCount) Array.Resize(ref fibre.Handlers, _handlerCount);

        Array.Copy(_stack, fibre.Stack, _sp);
        Array.Copy(_frames, fibre.Frames, _fp);
        Array.Copy(_handlers, fibre.Handlers, _handlerCount);

        fibre.SP = _sp;
        fibre.FP = _fp;
        fibre.HandlerCount = _handlerCount;
        fibre.OpenUpvalues = _openUpvalues;
        // Open upvalues are repointed at the fibre's copy, so closures that captured these slots
        // read and write the saved values while the fibre is suspended.
        for (var u = _openUpvalues; u != null; u = u.Next) u.Storage = fibre.Stack;
        fibre.CurrentSelf = _currentSelf;
        fibre.EventSelfFp = _eventSelfFp;
        fibre.WebPageOpening = _executingWebPageOpening;
    }

    private void RetireTaskFibre(TelsarenFibre fibre, TelsarenTask task, FibreState state)
    {
        fibre.State = state;
        fibre.Task = null;
        task.Fibre = null;
        // The fibre's reference to its event self is dropped here. The arrays are replaced rather
        // than cleared element by element, and the fibre itself then goes to the destruction
        // queue.
        ReleaseValue(fibre.OwnedEventSelf);
        fibre.OwnedEventSelf = default;
        fibre.Stack = [];
        fibre.Frames = [];
        fibre.Handlers = [];
        _arc.EnqueueForDestruction(fibre);
    }

    internal void FaultTaskOwned(TelsarenTask task, RuntimeError error)
    {
        // The pending thrown exception moves to the task only if it came from this very error. Its
        // reference is handed over without a retain, and clearing _lastThrownExceptionValue keeps
        // it from being released twice.
        if (_lastThrownExceptionValue.IsObject &&
            ReferenceEquals(_lastThrownExceptionValue.AsObject.ExceptionProvenance, error))
        {
            ReleaseValue(task.OwnedFailureException);
            task.OwnedFailureException = _lastThrownExceptionValue;
            _lastThrownExceptionValue = default;
        }
        task.Fault(error);
    }

    internal void ForwardTaskFault(TelsarenTask target, TelsarenTask source)
    {
        source.IsObserved = true;
        // The retain comes before the release, so the object stays alive even when target and
        // source already hold the same exception. Both tasks then own one reference each.
        RetainValue(source.OwnedFailureException);
        ReleaseValue(target.OwnedFailureException);
        target.OwnedFailureException = source.OwnedFailureException;
        target.Fault(source.Error);
    }

    internal RuntimeError TaskErrorForThrow(TelsarenTask task)
    {
        task.IsObserved = true;
        // The task keeps its own reference. The VM takes a second one for the exception about to
        // be thrown, after releasing whatever was pending.
        RetainValue(task.OwnedFailureException);
        ReleaseValue(_lastThrownExceptionValue);
        _lastThrownExceptionValue = task.OwnedFailureException;
        return task.Error;
    }

    private void LoadStateFromFibre(TelsarenFibre fibre)
    {
        // These copies do not retain. The references the fibre held move to the VM, which is why
        // the fibre's slots are then cleared rather than released.
        Array.Copy(fibre.Stack, _stack, fibre.SP);
        Array.Copy(fibre.Frames, _frames, fibre.FP);
        Array.Copy(fibre.Handlers, _handlers, fibre.HandlerCount);

        _sp = fibre.SP;
        _fp = fibre.FP;
        _handlerCount = fibre.HandlerCount;
        _openUpvalues = fibre.OpenUpvalues;
        // Upvalues are pointed back at the live VM stack, undoing the repointing done when the
        // state was saved.
        for (var u = _openUpvalues; u != null; u = u.Next) u.Storage = _stack;
        _currentSelf = fibre.CurrentSelf;
        _eventSelfFp = fibre.EventSelfFp;
        _executingWebPageOpening = fibre.WebPageOpening;

        // Reset fibre saved state
        Array.Clear(fibre.Stack, 0, fibre.SP);
        Array.Clear(fibre.Frames, 0, fibre.FP);
        Array.Clear(fibre.Handlers, 0, fibre.HandlerCount);
        fibre.SP = 0;
        fibre.FP = 0;
        fibre.HandlerCount = 0;
        fibre.OpenUpvalues = null;
        fibre.CurrentSelf = default;
        fibre.EventSelfFp = -1;
        fibre.WebPageOpening = null;
    }

    internal bool SuspendCurrentFibre()
    {
        // Returns false when no fibre is running, so a caller outside a fibre can fall back to
        // something else. Otherwise control goes back to the parent fibre, or the VM is left idle
        // when there is none.
        if (_currentFibre == null) return false;

        SaveStateToFibre(_currentFibre);
        _currentFibre.State = FibreState.Suspended;

        var parent = _currentFibre.ParentFibre;
        // Parentage is cut so that a later resume does not switch back to a parent that has since
        // moved on.
        _currentFibre.ParentFibre = null;

        if (parent != null)
        {
            LoadStateFromFibre(parent);
            parent.State = FibreState.Running;
            _currentFibre = parent;
        }
        else
        {
            _currentFibre = null;
            _openUpvalues = null;
            _fp = 0;
            _sp = 0;
            _handlerCount = 0;
            _currentSelf = Value.NothingValue;
            _eventSelfFp = -1;
            _executingWebPageOpening = null;
        }

        return true;
    }

    /// <summary>
    /// Resumes a suspended fibre from an I/O callback thread.
    /// The fibre is enqueued for execution on the VM thread; the result is
    /// pushed onto its stack when it continues.
    /// </summary>
    internal void ResumeFibre(TelsarenFibre fibre, Value result)
    {
        // This relies on the spare slot reserved by SaveStateToFibre. The result is retained
        // because the fibre's stack now holds a reference to it. The semaphore release wakes the
        // VM thread, which runs the fibre in ProcessReadyFibres.
        fibre.Stack[fibre.SP] = result;
        fibre.SP++;
        RetainValue(result);
        fibre.State = FibreState.Running;
        fibre.Error = null;
        _readyFibres.Enqueue(fibre);
        _asyncWakeSignal.Release();
        NotifyHostedWebWorkAvailable();
    }

    /// <summary>
    /// Resumes a suspended fibre with a stored runtime error delivered on its next slice.
    /// When <paramref name="exception"/> is a user-level exception instance, the error
    /// becomes a catchable exception at the faulted fibre; any other error keeps the
    /// fibre's historical runtime-error behaviour.
    /// </summary>
    internal void ResumeFibreWithError(TelsarenFibre fibre, RuntimeError error, Value exception = default)
    {
        fibre.State = FibreState.Running;
        // The error is delivered when ProcessReadyFibres next runs this fibre. Retaining the new
        // exception before releasing the old one keeps it alive when the same value is stored
        // again.
        fibre.Error = error;
        RetainValue(exception);
        ReleaseValue(fibre.OwnedResumeException);
        fibre.OwnedResumeException = exception;
        _readyFibres.Enqueue(fibre);
        _asyncWakeSignal.Release();
        NotifyHostedWebWorkAvailable();
    }

    /// <summary>
    /// Processes all fibres that are ready to resume (spawn-completed, etc.).
    /// Must be called from the VM's execution thread.
    /// </summary>
    private void ProcessReadyFibres()
    {
        var savedOpening = _executingWebPageOpening;
        InterruptedExecutionState? interrupted = null;

        // Any live state means the fibre would overwrite the shared arrays from index 0. So that
        // state is first copied aside and cleared, then restored in the finally block even if a
        // fibre throws.
        if (_sp > 0 || _fp > 0 || _handlerCount > 0 || _openUpvalues != null || _currentFibre != null)
        {
            interrupted = CaptureInterruptedExecutionState();
            ClearActiveExecutionState();
        }

        try
        {
            while (_readyFibres.TryDequeue(out var fibre))
            {
                // A fibre left current by the previous iteration is saved before the next one is
                // loaded over the shared arrays.
                if (_currentFibre != null) SaveStateToFibre(_currentFibre);
                LoadStateFromFibre(fibre);
                _currentFibre = fibre;
                var pendingError = fibre.Error;
                fibre.Error = null;
                if (pendingError != null)
                {
                    ReleaseValue(_lastThrownExceptionValue);
                    // The fibre's exception reference moves to _lastThrownExceptionValue without a
                    // retain, so Run can raise it as a catchable exception together with
                    // pendingError.
                    _lastThrownExceptionValue = fibre.OwnedResumeException;
                    fibre.OwnedResumeException = default;
                }
                // A fibre with no frames has nothing to run and is only loaded.
                if (_fp > 0) Run(0, null, pendingError);
            }
        }
        finally
        {
            if (interrupted is { } captured)
                RestoreInterruptedExecutionState(captured);
            else
                _executingWebPageOpening = savedOpening;
        }
    }

    private InterruptedExecutionState CaptureInterruptedExecutionState()
    {
        // The arrays are sized exactly to the live counts, and RestoreInterruptedExecutionState
        // reads those counts back from the array lengths.
        var stack = new Value[_sp];
        var frames = new CallFrame[_fp];
        var handlers = new ExceptionHandler[_handlerCount];
        Array.Copy(_stack, stack, _sp);
        Array.Copy(_frames, frames, _fp);
        Array.Copy(_handlers, handlers, _handlerCount);
        // IsRunning is captured here because ClearActiveExecutionState sets it to false while
        // ready fibres run.
        return new InterruptedExecutionState(stack, frames, handlers, _openUpvalues, _currentFibre, _currentSelf, _eventSelfFp, _executingWebPageOpening, IsRunning);
    }

    private void ClearActiveExecutionState()
    {
        _sp = 0;
        _fp = 0;
        _handlerCount = 0;
        _openUpvalues = null;
        _currentFibre = null;
        _currentSelf = Value.NothingValue;
        _eventSelfFp = -1;
        _executingWebPageOpening = null;
        IsRunning = false;
    }

    private void RestoreInterruptedExecutionState(InterruptedExecutionState state)
    {
        Array.Copy(state.Stack, _stack, state.Stack.Length);
        Array.Copy(state.Frames, _frames, state.Frames.Length);
        Array.Copy(state.Handlers, _handlers, state.Handlers.Length);
        _sp = state.Stack.Length;
        _fp = state.Frames.Length;
        _handlerCount = state.Handlers.Length;
        _openUpvalues = state.OpenUpvalues;
        _currentFibre = state.CurrentFibre;
        _currentSelf = state.CurrentSelf;
        _eventSelfFp = state.EventSelfFp;
        _executingWebPageOpening = state.WebPageOpening;
        IsRunning = state.IsRunning;
    }

    // ----- Attention dispatch -----
    // One int read per Run-loop iteration covers all "service needed" cases.
    // Bits: 1 = ARC destruction queue non-empty; 2 = host stop requested.

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void SignalArcAttention() => SignalAttention(1);

    /// <summary>
    /// Interlocked.Or sets bits atomically, so a signal raised from another thread is not lost by a
    /// racing write of the other bit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void SignalAttention(int bits) => Interlocked.Or(ref _attention, bits);

    // Body of the attention==true branch in Run's loop. NoInlining keeps the cold path
    // out of Run's codegen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleAttention()
    {
        DrainPendingDestructions();
    }

    private void DrainPendingDestructions()
    {
        if (_arc.HasPendingDestructions) _arc.DrainDestructionQueue();
        // _attention is reset only once the queue is empty; otherwise bit 1 stays set and the Run
        // loop calls back here. A pending host stop is re-signalled because the reset cleared bit
        // 2 as well.
        if (!_arc.HasPendingDestructions)
        {
            // Clear ARC bit, then re-set attention if host stop is still pending.
            _attention = 0;
            if (_stopRequested) SignalAttention(2);
        }
    }

    // ----- ARC helpers -----

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void RetainValue(Value value)
    {
        // Skip non-heap values
        if ((int)value.Type < 10) return;
        // Permanent objects are never counted, so built-in classes defined above are never queued
        // for destruction.
        var obj = value.AsHeapObject;
        if (obj != null && !obj.IsPermanent)
            obj._refCount++;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void ReleaseValue(Value value)
    {
        // Skip non-heap values
        if ((int)value.Type < 10) return;
        var obj = value.AsHeapObject;
        // An object is queued for destruction when its count reaches zero or below; it is not
        // destroyed inline.
        if (obj != null && !obj.IsPermanent && --obj._refCount <= 0)
            _arc.EnqueueForDestruction(obj);
    }

    private TelsarenBoundMethod CreateBoundMethod(Value receiver, TelsarenClosure method)
    {
        // The bound method holds its own references to the receiver and the closure, so both are
        // retained before it is built.
        RetainValue(receiver);
        RetainValue(Value.Closure(method));
        var boundMethod = new TelsarenBoundMethod(receiver, method);
        _arc.Track(boundMethod);
        return boundMethod;
    }

    /// <summary>
    /// Each TelsarenBoundMethod access creates a new object, so removal compares receiver and closure
    /// rather than identity; otherwise a handler added as a bound method could never be removed.
    /// </summary>
    private static bool EventHandlersMatch(Value registeredHandler, Value candidateHandler)
    {
        if (registeredHandler.Equals(candidateHandler)) return true;
        if (!registeredHandler.IsBoundMethod || !candidateHandler.IsBoundMethod) return false;

        var registered = registeredHandler.AsBoundMethod;
        var candidate = candidateHandler.AsBoundMethod;
        // Bound methods match when their receivers are equal and their closures are the same
        // instance. Two separate accesses of one method therefore count as the same handler.
        return registered.Receiver.Equals(candidate.Receiver) && ReferenceEquals(registered.Method, candidate.Method);
    }

    private void AddEventHandler(TelsarenInstance instance, string fieldName, Value handler)
    {
        // A field that exists but is not an array counts as having no handlers, but its value is
        // still released below when it is replaced.
        var hasExisting = instance.TryGetField(fieldName, out var existing);
        var oldHandlers = hasExisting && existing.IsArray
            ? existing.AsArray
            : null;
        // A new array is built rather than the old one being changed, so an existing list is never
        // altered in place. With two handlers, the new array has three entries and the callback
        // receives 3.
        var handlers = new TelsarenArray((oldHandlers?.Count ?? 0) + 1);
        _arc.Track(handlers);
        if (oldHandlers != null)
        {
            for (int i = 0; i < oldHandlers.Count; i++)
            {
                var existingHandler = oldHandlers[i];
                handlers.Add(existingHandler);
                // Each copied handler is retained because the new array holds its own reference,
                // while only the array reference of the old list is released.
                RetainValue(existingHandler);
            }
        }

        handlers.Add(handler);
        RetainValue(handler);
        var handlersValue = Value.Array(handlers);
        RetainValue(handlersValue);
        if (hasExisting) ReleaseValue(existing);
        instance.SetField(fieldName, handlersValue);
        NativeEventHandlersChanged?.Invoke(instance, fieldName, handlers.Count);
    }

    private void RemoveEventHandler(TelsarenInstance instance, string fieldName, Value handler)
    {
        if (!instance.TryGetField(fieldName, out var existing) || !existing.IsArray) return;
        var oldHandlers = existing.AsArray;

        // Only the first matching entry is removed, so a handler added twice needs two removals.
        // With no field, a non-array field, or no match, nothing changes and no event is raised.
        int removeIndex = -1;
        for (int i = 0; i < oldHandlers.Count; i++)
        {
            if (!EventHandlersMatch(oldHandlers[i], handler)) continue;
            removeIndex = i;
            break;
        }
        if (removeIndex < 0) return;

        // The new array is one shorter, and the removed handler is simply not retained into it.
        var handlers = new TelsarenArray(oldHandlers.Count - 1);
        _arc.Track(handlers);
        for (int i = 0; i < oldHandlers.Count; i++)
        {
            if (i == removeIndex) continue;
            var existingHandler = oldHandlers[i];
            handlers.Add(existingHandler);
            RetainValue(existingHandler);
        }

        var handlersValue = Value.Array(handlers);
        RetainValue(handlersValue);
        ReleaseValue(existing);
        instance.SetField(fieldName, handlersValue);
        NativeEventHandlersChanged?.Invoke(instance, fieldName, handlers.Count);
    }

    // Shared body of OP_RETURN and OP_TAIL_CALL: release every stack slot in
    // [startIndex, _sp) in one pass and collapse _sp to startIndex. Used for result
    // slot cleanup (RETURN) and coroutine arg cleanup (TAIL_CALL). Frames whose slots
    // are all non-heap (scalar) values clear with a single Array.Clear; otherwise
    // falls back to per-slot release+clear.
    private void ReleaseStackRange(int startIndex)
    {
        var count = _sp - startIndex;
        // A single slot takes a short path with no scan.
        if (count == 1)
        {
            ReleaseValue(_stack[startIndex]);
            _stack[startIndex] = default;
            _sp = startIndex;
            return;
        }

        // The scan stops at the first heap value; Type 10 and above marks heap values, matching
        // RetainValue and ReleaseValue. For example, slots int, int, string from startIndex 5 to
        // _sp 8 take the release path, and ReleaseValue skips the two ints.
        var anyHeap = false;
        for (int i = startIndex; i < _sp; i++)
        {
            if ((int)_stack[i].Type >= 10) { anyHeap = true; break; }
        }
        if (anyHeap)
        {
            for (int j = startIndex; j < _sp; j++)
            {
                ReleaseValue(_stack[j]);
                _stack[j] = default;
            }
        }
        else
        {
            // With only scalar values there are no counts to drop, so one clear replaces the
            // slots. If startIndex equals _sp, neither branch changes anything.
            Array.Clear(_stack, startIndex, _sp - startIndex);
        }
        _sp = startIndex;
    }
}
