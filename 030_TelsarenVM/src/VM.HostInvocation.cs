/*
 * Lets host code call into the interpreter while it may already be running bytecode, and covers
 * the operator, equality and exception-object support those calls depend on. Two save/restore
 * schemes are used. CaptureReentrantCallState records a checkpoint so a failed nested call can be
 * unwound above the caller's live stack. CapturePreservedExecutionState copies the whole operand,
 * frame and handler state so the nested call runs on an empty stack and everything is copied back
 * afterwards. The public *ForHost entry points go through RunHostInvocation, which claims thread
 * ownership, keeps the arguments alive and waits on a returned task by pumping scheduler work.
 * Operator dispatch looks up class-level Operator_* methods in a fixed order, and runtime errors
 * become script exception instances that are routed to App-level event handlers.
 */
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Telsaren.VM.Debugging;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using System.Buffers.Binary;

namespace Telsaren.VM;

public partial class VM : IDebugInspection, IDebugExecution
{
    /// <summary>
    /// Pushes the callable and its arguments as a bytecode call would, lets CallValue set up the
    /// callee frame, then runs the interpreter until the frame count falls back to the entry level.
    /// On success the callee's return leaves the result on the stack and nothing is restored. On
    /// any exception the stack, frames and handlers are rolled back to the checkpoint taken before
    /// the first push.
    /// </summary>
    public Value CallFromNative(Value callable, Value[] args)
    {
        // Taken before anything is pushed, so a failure also discards the callable and argument
        // slots.
        var saved = CaptureReentrantCallState();
        // Records the fibre that was current on entry; if CallValue switches fibres, Run is given
        // a stop point derived from the new fibre.
        var stopRequestedToken = _currentFibre;
        Push(callable);
        foreach (var arg in args) Push(arg);

        // Read after the pushes and before CallValue, so Run(entryFp) stops once the callee's
        // frame, and only that frame, has returned.
        int entryFp = _fp;

        try
        {
            // No calling bytecode exists here, so an empty Chunk and offset 0 are passed as the
            // call-site arguments.
            CallValue(callable, args.Length, new Chunk(), 0);

            TelsarenFibre? stopAt = null;
            // Only when the call moved execution onto another fibre is stopAt set, to that fibre's
            // parent; otherwise Run gets null.
            if (!ReferenceEquals(_currentFibre, stopRequestedToken))
                stopAt = _currentFibre?.ParentFibre;

            var result = Run(entryFp, stopAt);
            // A non-Ok result surfaces the last recorded runtime error, or a generic one if none
            // was recorded.
            if (result != InterpretResult.Ok)
                throw _lastError ?? new RuntimeError("Error in callback.");

            // The callee's return value is the only value left above the checkpoint at this point.
            return Pop();
        }
        catch
        {
            // The exception is rethrown unchanged after the rollback, so callers see the original
            // error.
            RestoreReentrantCallState(saved);
            throw;
        }
    }

    /// <summary>
    /// Runs CallFromNative on an empty stack with the caller's paused state set aside. When
    /// awaitCompletion is true, a returned task is waited on and its result returned instead of the
    /// task value.
    /// </summary>
    public Value InvokeCallableFromNativePreservingCaller(
        Value callable,
        Value[]? args = null,
        bool awaitCompletion = false,
        CancellationToken cancellationToken = default)
    {
        return InvokeNativeCallbackPreservingCaller(() =>
        {
            var value = CallFromNative(callable, args ?? Array.Empty<Value>());
            return awaitCompletion ? AwaitHostValue(value, cancellationToken) : value;
        });
    }

    /// <summary>
    /// Snapshots the complete execution state, runs invoke on a cleared stack, and restores the
    /// snapshot in finally, whether invoke returned or threw.
    /// </summary>
    internal Value InvokeNativeCallbackPreservingCaller(Func<Value> invoke)
    {
        // Must come before the clear below, which releases and empties the live stack.
        var saved = CapturePreservedExecutionState();

        // Open upvalues point into stack slots that the nested call will overwrite. Pointing them
        // at the snapshot array keeps captured locals intact, and because the restore copies the
        // snapshot back into _stack, writes made through them during the call are carried back.
        for (var u = saved.OpenUpvalues; u is not null; u = u.Next)
            u.Storage = saved.Stack;
        ClearExecutionForIsolatedInvocation();

        try
        {
            return invoke();
        }
        finally
        {
            RestorePreservedExecutionState(saved);
            // After the snapshot is copied back into _stack, open upvalues are pointed at the live
            // stack again.
            for (var u = _openUpvalues; u is not null; u = u.Next)
                u.Storage = _stack;
        }
    }

    /// <summary>
    /// Resolves className as a global that must hold a class and constructs it through the host
    /// invocation path. A missing name and a non-class global both raise the same RuntimeError.
    /// </summary>
    public Value CreateInstanceForHost(
        string className,
        Value[]? args = null,
        CancellationToken cancellationToken = default)
    {
        if (!TryGetGlobal(className, out var classValue) || !classValue.IsClass)
            throw new RuntimeError($"Class '{className}' is not available.");

        var invocationArgs = args ?? Array.Empty<Value>();
        return RunHostInvocation(
            () => CreateInstanceFromNative(classValue.AsClass, invocationArgs),
            cancellationToken,
            invocationArgs);
    }

    /// <summary>
    /// Calls a method by name on target; the target is retained alongside the arguments for the
    /// whole invocation.
    /// </summary>
    public Value InvokeMethodForHost(
        Value target,
        string methodName,
        Value[]? args = null,
        CancellationToken cancellationToken = default)
    {
        var invocationArgs = args ?? Array.Empty<Value>();
        return RunHostInvocation(
            () => InvokeByName(target, methodName, invocationArgs),
            cancellationToken,
            [target, .. invocationArgs]);
    }

    /// <summary>
    /// Calls any callable value; the callable itself is kept alive with the arguments while it
    /// runs.
    /// </summary>
    public Value InvokeCallableForHost(
        Value callable,
        Value[]? args = null,
        CancellationToken cancellationToken = default)
    {
        var invocationArgs = args ?? Array.Empty<Value>();
        return RunHostInvocation(
            () => CallFromNative(callable, invocationArgs),
            cancellationToken,
            [callable, .. invocationArgs]);
    }

    /// <summary>
    /// Raises a script event from the host. Handlers are read from the event's runtime field on the
    /// source object and run one after another, with each returned task awaited before the next
    /// starts. The value returned is the last handler's result, or Nothing when the field is
    /// missing, is not an array, or is empty.
    /// </summary>
    public Value InvokeEventForHost(
        Value eventSource,
        string declaringTypeName,
        string eventName,
        Value[]? args = null,
        CancellationToken cancellationToken = default)
    {
        // Argument checks happen before RunHostInvocation, so they throw without claiming the VM.
        if (!eventSource.IsObject)
            throw new ArgumentException("An event source must be an Telsaren object.", nameof(eventSource));
        if (string.IsNullOrWhiteSpace(declaringTypeName))
            throw new ArgumentException("An event declaring type is required.", nameof(declaringTypeName));
        if (string.IsNullOrWhiteSpace(eventName))
            throw new ArgumentException("An event name is required.", nameof(eventName));

        var eventArgs = args ?? Array.Empty<Value>();
        return RunHostInvocation(
            () =>
            {
                var instance = eventSource.AsObject;
                var eventField = EventRuntimeNames.EventField(declaringTypeName, eventName);
                // A field that is absent or not an array means nothing is subscribed; that is not
                // an error.
                if (!instance.TryGetField(eventField, out var handlers) || !handlers.IsArray)
                    return Value.NothingValue;

                // Handlers run from this captured snapshot, released in finally even when a
                // handler throws or cancellation fires.
                var snapshot = CaptureEventHandlerSnapshot(handlers);
                var result = Value.NothingValue;
                try
                {
                    foreach (var handler in snapshot)
                    {
                        // Checked before each handler, so cancellation stops dispatch between
                        // handlers, never in the middle of one.
                        cancellationToken.ThrowIfCancellationRequested();
                        if (handler.IsBoundMethod)
                        {
                            var bound = handler.AsBoundMethod;
                            // The bound receiver becomes the event self for the duration of the
                            // handler and is restored in finally.
                            var previousSelf = SaveAndSetEventSelf(bound.Receiver);
                            try
                            {
                                // The method is invoked with eventSource as its receiver argument,
                                // while the bound receiver is exposed only through the event self.
                                result = AwaitHostValue(
                                    InvokeMethod(bound.Method, eventSource, eventArgs),
                                    cancellationToken);
                            }
                            finally
                            {
                                RestoreEventSelf(previousSelf);
                            }
                        }
                        else
                        {
                            // Handlers that are not bound methods are called as plain callables
                            // with the event arguments.
                            result = AwaitHostValue(CallFromNative(handler, eventArgs), cancellationToken);
                        }
                    }

                    return result;
                }
                finally
                {
                    ReleaseEventHandlerSnapshot(snapshot);
                }
            },
            cancellationToken,
            [eventSource, .. eventArgs]);
    }

    public void DrainCleanupForHost()
    {
        // Draining runs only when the reference counter reports queued destructions.
        if (_arc.HasPendingDestructions)
            _arc.DrainDestructionQueue();
    }

    public void PumpDebuggerCommands()
    {
        // Only a RemoteDebugger has queued commands to process; any other debugger, or none, makes
        // this a no-op.
        if (Debugger is Telsaren.VM.Debugging.RemoteDebugger remote)
            remote.ProcessPendingCommands(this);
    }

    /// <summary>
    /// Returns at most maximumFrames of the error's recorded origin stack. A non-positive limit or
    /// a missing stack gives an empty list; for example, with 100 recorded frames and the default
    /// limit, the first 64 are returned.
    /// </summary>
    public IReadOnlyList<DebugFrame> GetCallStackForHost(RuntimeError error, int maximumFrames = 64)
    {
        ArgumentNullException.ThrowIfNull(error);
        return maximumFrames <= 0 || error.OriginCallStack is null
            ? Array.Empty<DebugFrame>()
            : error.OriginCallStack.Take(maximumFrames).ToArray();
    }

    /// <summary>
    /// Replaces the error's origin stack with a copy of at most maximumFrames entries. Unlike the
    /// getter, a non-positive limit is rejected.
    /// </summary>
    public void SetCallStackForHost(RuntimeError error, IReadOnlyList<DebugFrame> frames, int maximumFrames = 64)
    {
        ArgumentNullException.ThrowIfNull(error);
        ArgumentNullException.ThrowIfNull(frames);
        if (maximumFrames <= 0) throw new ArgumentOutOfRangeException(nameof(maximumFrames));
        error.OriginCallStack = frames.Take(maximumFrames).ToArray();
    }

    /// <summary>
    /// Shared wrapper for the public host entry points. It claims the VM for the calling thread,
    /// retains the given roots, runs invocation, waits on a task result, then drains pending
    /// scheduler work before returning.
    /// </summary>
    private Value RunHostInvocation(
        Func<Value> invocation,
        CancellationToken cancellationToken,
        params Value[] retainedRoots)
    {
        // Checked before ownership is touched, so a cancelled request leaves the VM unchanged.
        cancellationToken.ThrowIfCancellationRequested();
        var previousOwner = _ownerThreadId;
        // An owner id of 0 means no thread holds the VM. A nested call from the owning thread is
        // allowed, and the previous owner is put back in finally.
        if (previousOwner is not 0 && previousOwner != Environment.CurrentManagedThreadId)
            throw new InvalidOperationException("The VM is owned by another execution thread.");
        _ownerThreadId = Environment.CurrentManagedThreadId;
        // Counts successful retains so the finally releases only roots that were actually
        // retained, even if RetainValue throws partway through.
        var retainedRootCount = 0;
        try
        {
            foreach (var root in retainedRoots)
            {
                RetainValue(root);
                retainedRootCount++;
            }

            var result = AwaitHostValue(invocation(), cancellationToken);
            // Held across DrainSchedulerWork so work drained there cannot free the result before
            // it is returned.
            RetainValue(result);
            try
            {
                DrainSchedulerWork();
                return result;
            }
            finally
            {
                ReleaseValue(result);
            }
        }
        finally
        {
            // Roots are released in the reverse of the order they were retained.
            for (var i = retainedRootCount - 1; i >= 0; i--) ReleaseValue(retainedRoots[i]);
            _ownerThreadId = previousOwner;
        }
    }

    /// <summary>
    /// Returns non-task values unchanged. For a task, it keeps pumping the scheduler until the task
    /// leaves the Running state, a stop is requested, or the token is cancelled, and then maps the
    /// task's final state to a value or an exception.
    /// </summary>
    private Value AwaitHostValue(Value value, CancellationToken cancellationToken)
    {
        if (value.Type != TelsarenType.Task) return value;
        // Keeps the task alive while the loop drains work that might otherwise release it;
        // balanced by the finally.
        RetainValue(value);
        try
        {
            var task = value.AsTask;
            // Ownership remains valid, but a caller's current fiber is not a
            // command anchor when this synchronous host request resumes later.
            _currentFibre = null;
            // Recorded once before the loop. It is true when bytecode frames are live beneath this
            // wait, and its inverse is passed to each drain.
            var activeBytecode = _fp > 0;

            while (task.State == TaskState.Running && !_stopRequested)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // If the debugger reports idle handling, the loop goes straight back to its checks
                // without draining or waiting.
                if (CheckDebuggerIdle()) continue;
                DrainSchedulerWork(!activeBytecode);
                // A synchronous UI command may complete an event task and put
                // its continuation on `_completedContinuations`. Release the
                // host as soon as that task is terminal; do not require the
                // invoked event alone to finish before draining continuations.
                if (task.State != TaskState.Running || _stopRequested) break;
                // The 20 ms timeout makes the loop re-check task state and the stop flag even if
                // no wake signal arrives; a cancelled token ends the wait with an exception.
                _asyncWakeSignal.Wait(TimeSpan.FromMilliseconds(20), cancellationToken);
            }

            // Checked again after the loop, so a cancellation that races with task completion
            // still wins over the result.
            cancellationToken.ThrowIfCancellationRequested();
            // The last case covers leaving the loop with the task still Running because a stop was
            // requested, and yields Nothing.
            return task.State switch
            {
                TaskState.Faulted => throw (task.Error is not null
                    ? TaskErrorForThrow(task)
                    : new RuntimeError("The asynchronous operation failed.")),
                TaskState.Cancelled => throw new OperationCanceledException(
                    "The asynchronous operation was cancelled.", cancellationToken),
                TaskState.Completed => task.Result,
                _ => Value.NothingValue,
            };
        }
        finally
        {
            ReleaseValue(value);
        }
    }

    /// <summary>
    /// Equality as the language defines it. Nothing equals only Nothing. When either side is a
    /// class instance, that class's Operator_Equal overload decides, and it must return a Boolean.
    /// Otherwise Value.Equals compares the two values directly.
    /// </summary>
    public bool SemanticEquals(Value left, Value right)
    {
        if (left.IsNothing || right.IsNothing)
            return left.IsNothing == right.IsNothing;

        // Resolve through whichever operand is a class instance.
        TelsarenClass? owner = null;
        // The left operand's class is preferred; the right operand's class is used only when the
        // left is not an object.
        if (left.IsObject) owner = left.AsObject.Class;
        else if (right.IsObject) owner = right.AsObject.Class;

        if (owner is not null)
        {
            // A value with no type name is keyed as "Nothing", so the signature lookup string
            // stays well-formed.
            var leftType = GetValueTypeName(left) ?? "Nothing";
            var rightType = GetValueTypeName(right) ?? "Nothing";

            // User-defined override first (signature-specific, then any).
            if (owner.TryGetSharedMethod($"Operator_Equal/{leftType},{rightType}", out var sharedMethod) ||
                owner.TryGetSharedMethodByNameAndArgTypes(
                    "Operator_Equal",
                    index => index == 0 ? leftType : rightType,
                    2,
                    out sharedMethod) ||
                owner.TryGetSharedMethodByArityRange(
                    "Operator_Equal",
                    2,
                    out sharedMethod))
            {
                // The overload is shared, so it is invoked with the class value as receiver and
                // both operands as arguments.
                var result = InvokeMethod(sharedMethod, Value.Class(owner), [left, right]);
                if (result.Type != TelsarenType.Boolean)
                    throw new RuntimeError("Operator_Equal must return a Boolean.");
                return result.AsBool;
            }

            if (owner.NativeMethods is not null &&
                owner.NativeMethods.TryGetValue("Operator_Equal/2", out var nativeMethod))
            {
                var result = nativeMethod.Function(this, [left, right]);
                if (result.Type != TelsarenType.Boolean)
                    throw new RuntimeError("Operator_Equal must return a Boolean.");
                return result.AsBool;
            }
        }

        // No class-level operator: structural equality.
        return left.Equals(right);
    }

    /// <summary>
    /// GetPropertyValue takes its target from the operand stack, which is why the target is pushed
    /// first.
    /// </summary>
    public Value ReadPropertyForHost(Value target, string propertyName)
    {
        Push(target);
        return GetPropertyValue(propertyName);
    }

    /// <summary>
    /// Same checkpoint-and-run scheme as CallFromNative, but it calls a closure directly with the
    /// receiver in the callee slot. allowWhileStopRequested lets the run proceed while a stop
    /// request is pending.
    /// </summary>
    public Value InvokeMethod(
        TelsarenClosure method,
        Value receiver,
        Value[]? args = null,
        bool allowWhileStopRequested = false)
    {
        var saved = CaptureReentrantCallState();
        var stopRequestedToken = _currentFibre;
        Push(receiver);
        if (args is not null)
        {
            foreach (var arg in args) Push(arg);
        }

        var entryFp = _fp;
        var argc = args is null ? 0 : args.Length;

        try
        {
            CallClosure(method, argc, new Chunk(), 0, false, null, false, default);

            TelsarenFibre? stopAt = null;
            if (!ReferenceEquals(_currentFibre, stopRequestedToken))
                stopAt = _currentFibre?.ParentFibre;

            // The depth counter is raised only around Run, and the inner finally keeps it balanced
            // even when Run throws.
            if (allowWhileStopRequested) _ignoreStopRequestedDepth++;
            InterpretResult result;
            try { result = Run(entryFp, stopAt); }
            finally { if (allowWhileStopRequested) _ignoreStopRequestedDepth--; }
            if (result != InterpretResult.Ok)
                throw _lastError ?? new RuntimeError("Error in method invocation.");

            return Pop();
        }
        catch
        {
            RestoreReentrantCallState(saved);
            throw;
        }
    }

    /// <summary>
    /// Like InvokeMethod, but it also installs self as the current self for the duration of the
    /// run, with the event-self frame marker set to the entry frame level. Both are restored
    /// whether Run returns or throws.
    /// </summary>
    public Value InvokeMethodWithSelfContext(TelsarenClosure method, Value receiver, Value self, Value[]? args = null)
    {
        var saved = CaptureReentrantCallState();
        var stopRequestedToken = _currentFibre;
        Push(receiver);
        if (args is not null)
        {
            foreach (var arg in args) Push(arg);
        }

        var entryFp = _fp;
        var argc = args is null ? 0 : args.Length;
        var previousSelf = _currentSelf;
        var previousEventSelfFp = _eventSelfFp;
        // self is retained while it is installed; the matching release is in the inner finally.
        RetainValue(self);
        _currentSelf = self;
        // Marks the entry frame level as the frame level associated with this self context.
        _eventSelfFp = entryFp;

        try
        {
            InterpretResult result;
            try
            {
                CallClosure(method, argc, new Chunk(), 0, false, null, false, default);

                TelsarenFibre? stopAt = null;
                if (!ReferenceEquals(_currentFibre, stopRequestedToken))
                    stopAt = _currentFibre?.ParentFibre;

                result = Run(entryFp, stopAt);
            }
            finally
            {
                ReleaseValue(_currentSelf);
                _currentSelf = previousSelf;
                _eventSelfFp = previousEventSelfFp;
            }
            // The result is checked only after self has been restored, so an error never leaves
            // the temporary self in place.
            if (result != InterpretResult.Ok)
                throw _lastError ?? new RuntimeError("Error in debugger expression.");

            return Pop();
        }
        catch
        {
            RestoreReentrantCallState(saved);
            throw;
        }
    }

    // A debugger expression needs a little runtime state (self, fibre, await
    // roots, run flag), but it must not consume or execute the paused program.
    // Save the bounded operand/frame/handler state and run on a clean stack.
    internal Value InvokeDebuggerExpression(
        TelsarenClosure expression,
        Value receiver,
        Value self,
        bool hasSelfContext,
        DebuggerEvaluationPolicy policy = DebuggerEvaluationPolicy.AllowSideEffects)
    {
        // The paused program is copied aside and cleared, so the expression runs from an empty
        // stack.
        var saved = CapturePreservedExecutionState();
        ClearExecutionForIsolatedInvocation();
        var previousReadOnly = _debuggerReadOnlyEvaluation;
        var previousExpressionRoot = _debuggerExpressionRootCallPending;
        // In read-only mode, operator overloads and native property getters throw
        // DebuggerUnsafeExpressionException instead of running; the root-call flag is set only in
        // that mode too.
        _debuggerReadOnlyEvaluation = policy == DebuggerEvaluationPolicy.ReadOnly;
        _debuggerExpressionRootCallPending = _debuggerReadOnlyEvaluation;
        try
        {
            // Without a self context, the expression closure is called as a plain value with no
            // arguments.
            return hasSelfContext
                ? InvokeMethodWithSelfContext(expression, receiver, self)
                : CallFromNative(Value.Closure(expression), []);
        }
        finally
        {
            // The flags are reset before the execution state is restored, mirroring the order in
            // which they were set.
            _debuggerReadOnlyEvaluation = previousReadOnly;
            _debuggerExpressionRootCallPending = previousExpressionRoot;
            RestorePreservedExecutionState(saved);
        }
    }

    /// <summary>
    /// Returns true for every listed opcode and false for every other.
    /// </summary>
    private static bool IsUnsafeReadOnlyDebuggerOpcode(OpCode opcode) => opcode switch
    {
        // Assignments, state hosts, heap allocation, scheduling, debugger
        // commands and exception provenance may mutate paused execution.
        OpCode.SetLocal or OpCode.SetGlobal or OpCode.DefineGlobal or OpCode.SetUpvalue or
        OpCode.SetProperty or OpCode.IndexSet or
        OpCode.SetFieldSlot or OpCode.IndexSetArray or OpCode.IndexSetDictionary or OpCode.IndexSetN or
        OpCode.SetRef or OpCode.MakeRef or
        OpCode.Closure or
        OpCode.Array or OpCode.Dictionary or OpCode.ArrayFill or OpCode.ArrayDefault or
        OpCode.NewExact or
        OpCode.Add or OpCode.Subtract or OpCode.Multiply or
        OpCode.Divide or OpCode.IntDivide or OpCode.Modulo or OpCode.Power or
        OpCode.Negate or OpCode.Not or OpCode.Await or OpCode.Breakpoint or
        OpCode.Throw or OpCode.Try or
        OpCode.BindEventHandler or OpCode.AddHandler or OpCode.RemoveHandler => true,
        _ => false,
    };

    /// <summary>
    /// Throws only while a read-only debugger evaluation is active; otherwise it does nothing.
    /// </summary>
    private void RejectNativePropertyGetterDuringReadOnlyDebuggerEvaluation()
    {
        // A native getter may change backend state, so during a read-only
        // evaluation it is treated conservatively as potentially mutating.
        if (_debuggerReadOnlyEvaluation)
        {
            throw new Debugging.DebuggerUnsafeExpressionException(
                "This property may execute native code.");
        }
    }

    private CallFrame[] CaptureActiveFrames()
    {
        // Copies only the _fp live frames; slots above the frame pointer are left out.
        var frames = new CallFrame[_fp];
        Array.Copy(_frames, frames, _fp);
        return frames;
    }

    /// <summary>
    /// Records pointers and counts but not stack contents, because a re-entrant call only ever adds
    /// slots above the checkpoint.
    /// </summary>
    private ReentrantCallState CaptureReentrantCallState()
        => new(_sp, _fp, CaptureActiveFrames(), _handlerCount, _openUpvalues, IsRunning);

    /// <summary>
    /// Copies every live stack value, frame and handler, along with the fibre, self, error and
    /// running state, so that ClearExecutionForIsolatedInvocation can empty the live state and
    /// RestorePreservedExecutionState can rebuild it.
    /// </summary>
    private PreservedExecutionState CapturePreservedExecutionState()
    {
        var stack = new Value[_sp];
        var frames = new CallFrame[_fp];
        var handlers = new ExceptionHandler[_handlerCount];
        Array.Copy(_stack, stack, _sp);
        Array.Copy(_frames, frames, _fp);
        Array.Copy(_handlers, handlers, _handlerCount);

        // Keep the snapshot values alive while the live stack is cleared.
        foreach (var value in stack) RetainValue(value);

        return new PreservedExecutionState(
            stack,
            frames,
            handlers,
            _openUpvalues,
            _currentFibre,
            _currentSelf,
            _eventSelfFp,
            _executingWebPageOpening,
            _lastError,
            _lastErrorCallStack,
            IsRunning);
    }

    /// <summary>
    /// Puts the VM in the state of a fresh top-level call. The last error is kept here and is reset
    /// only by the restore.
    /// </summary>
    private void ClearExecutionForIsolatedInvocation()
    {
        // The paused bytecode active here is caller-owned. Release it before
        // the nested invocation.
        if (_sp > 0) ReleaseStackRange(0);
        _fp = 0;
        _handlerCount = 0;
        _openUpvalues = null;
        _currentFibre = null;
        _currentSelf = Value.NothingValue;
        _eventSelfFp = -1;
        _executingWebPageOpening = null;
        IsRunning = false;
    }

    /// <summary>
    /// Releases whatever the nested invocation left on the stack, then copies the snapshot's values
    /// back into place. The snapshot's retains become owned by the live stack, so no extra retain
    /// is needed here.
    /// </summary>
    private void RestorePreservedExecutionState(PreservedExecutionState state)
    {
        if (_sp > 0) ReleaseStackRange(0);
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
        // Restoring the caller's error state means an error raised and handled inside the nested
        // call does not leak into the paused program.
        _lastError = state.LastError;
        _lastErrorCallStack = state.LastErrorCallStack;
        IsRunning = state.IsRunning;
    }

    /// <summary>
    /// Rolls a failed re-entrant call back to its checkpoint. It releases stack slots above the
    /// checkpoint, rewrites the frames, and clears frame and handler entries above the saved
    /// counts. For example, with a checkpoint of sp=5, fp=2 and a failure at sp=9, fp=4, slots 5 to
    /// 8 are released, frames 2 and 3 are cleared, and fp becomes 2.
    /// </summary>
    private void RestoreReentrantCallState(ReentrantCallState state)
    {
        // Normal returning calls pop their arguments before Run returns. A
        // callback that registers a replacement fibre may return while waiting
        // for that fibre, without executing its normal pop/return path. In that
        // aborted case the checkpoint is lower; release everything above it.
        if (_sp > state.StackPointer) ReleaseStackRange(state.StackPointer);
        else if (_sp < state.StackPointer)
            throw new InvalidOperationException(
                $"Re-entrant call consumed values outside its stack frame.");

        var activeFrameCount = _fp;
        // Frames below the checkpoint are rewritten from the copy because the failed call may have
        // modified them in place.
        Array.Copy(state.Frames, _frames, state.FramePointer);
        if (activeFrameCount > state.FramePointer)
            Array.Clear(_frames, state.FramePointer, activeFrameCount - state.FramePointer);
        _fp = state.FramePointer;
        if (_handlerCount > state.HandlerCount)
            Array.Clear(_handlers, state.HandlerCount, _handlerCount - state.HandlerCount);
        _handlerCount = state.HandlerCount;
        _openUpvalues = state.OpenUpvalues;
        IsRunning = state.IsRunning;
    }

    /// <summary>
    /// Constructs an instance the way a bytecode call on the class would. The pushes sit inside the
    /// try, so even a failed push is rolled back.
    /// </summary>
    public Value CreateInstanceFromNative(TelsarenClass klass, Value[] args)
    {
        var saved = CaptureReentrantCallState();
        var stopRequestedToken = _currentFibre;
        var classVal = Value.Class(klass);
        try
        {
            Push(classVal);
            foreach (var arg in args) Push(arg);

            var entryFp = _fp;
            CallValue(classVal, args.Length, new Chunk(), 0);

            // If CallValue added no frame, construction finished during the call itself and the
            // instance is already on the stack, so there is nothing to run.
            if (_fp > entryFp)
            {
                TelsarenFibre? stopAt = null;
                if (!ReferenceEquals(_currentFibre, stopRequestedToken))
                    stopAt = _currentFibre?.ParentFibre;

                var result = Run(entryFp, stopAt);
                if (result != InterpretResult.Ok)
                    throw _lastError ?? new RuntimeError("Error in constructor.");
                return Pop();
            }

            return Pop();
        }
        catch
        {
            RestoreReentrantCallState(saved);
            throw;
        }
    }

    /// <summary>
    /// Dispatches a binary operator to a class overload. The class is taken from the left instance,
    /// then the right instance, then the built-in Currency, Decimal and Duration classes, in that
    /// order. It returns false when no class applies or no overload exists, and the caller then
    /// treats the operator as unhandled.
    /// </summary>
    private bool TryBinaryOperator(string operatorName, Value a, Value b, Chunk chunk, int errorOffset)
    {
        TelsarenClass? cls = null;
        if (a.Type == TelsarenType.Object && a.AsObject is TelsarenInstance aInst)
            cls = aInst.Class;
        else if (b.Type == TelsarenType.Object && b.AsObject is TelsarenInstance bInst)
            cls = bInst.Class;
        else if (a.IsCurrency || b.IsCurrency)
            cls = _currencyClass;
        else if (a.IsDecimal || b.IsDecimal)
            cls = _decimalClass;
        else if (a.IsDuration || b.IsDuration)
            cls = _durationClass;

        if (cls is null) return false;
        // Only operators that resolve to a class are refused in read-only debugger mode; plain
        // values fall through to the caller's own handling above.
        if (_debuggerReadOnlyEvaluation)
        {
            throw new Debugging.DebuggerUnsafeExpressionException(
                "This operator may execute user code.");
        }

        var leftType = GetValueTypeName(a) ?? "Nothing";
        var rightType = GetValueTypeName(b) ?? "Nothing";
        if (!cls.TryGetSharedMethod($"{operatorName}/{leftType},{rightType}", out var closure))
        {
            // Unlike the exact-key lookup, this passes GetValueTypeName unchanged, so an operand
            // without a type name is matched as null here rather than "Nothing".
            if (!cls.TryGetSharedMethodByNameAndArgTypes(
                    operatorName,
                    i => i == 0 ? GetValueTypeName(a) : GetValueTypeName(b),
                    2,
                    out closure))
            {
                if (!cls.TryGetSharedMethodByArityRange(operatorName, 2, out closure))
                {
                    if (cls.NativeMethods is not null &&
                        cls.NativeMethods.TryGetValue(operatorName + "/2", out var operatorNative))
                    {
                        var operatorArgs = new[] { a, b };
                        // A native overload runs at once, and its result is pushed as the
                        // operator's value.
                        Push(CallNativeFunction(
                            operatorNative,
                            operatorArgs,
                            chunk,
                            errorOffset));
                        return true;
                    }

                    return false;
                }
            }
        }

        // A script overload is called like a shared method: the class value goes in the callee
        // slot followed by both operands. CallClosure only sets up the frame, so the result
        // appears when the running loop returns from it.
        Push(Value.Class(cls));
        Push(a);
        Push(b);
        CallClosure(closure, 2, chunk, errorOffset);
        return true;
    }

    /// <summary>
    /// Unary counterpart of TryBinaryOperator, with the same class resolution order, lookup order
    /// and return contract for a single operand.
    /// </summary>
    private bool TryUnaryOperator(string operatorName, Value a, Chunk chunk, int errorOffset)
    {
        TelsarenClass? cls = null;
        if (a.Type == TelsarenType.Object && a.AsObject is TelsarenInstance inst)
            cls = inst.Class;
        else if (a.IsCurrency)
            cls = _currencyClass;
        else if (a.IsDecimal)
            cls = _decimalClass;
        else if (a.IsDuration)
            cls = _durationClass;

        // Read-only rejection applies only when a class was resolved; plain values return false
        // below.
        if (cls is not null && _debuggerReadOnlyEvaluation)
        {
            throw new Debugging.DebuggerUnsafeExpressionException(
                "This operator may execute user code.");
        }
        if (cls is null) return false;

        var operandType = GetValueTypeName(a) ?? "Nothing";
        if (!cls.TryGetSharedMethod($"{operatorName}/{operandType}", out var closure))
        {
            if (!cls.TryGetSharedMethodByNameAndArgTypes(
                    operatorName,
                    _ => GetValueTypeName(a),
                    1,
                    out closure))
            {
                if (!cls.TryGetSharedMethodByArityRange(operatorName, 1, out closure))
                {
                    if (cls.NativeMethods is not null &&
                        cls.NativeMethods.TryGetValue(operatorName + "/1", out var operatorNative))
                    {
                        var operatorArgs = new[] { a };
                        Push(CallNativeFunction(
                            operatorNative,
                            operatorArgs,
                            chunk,
                            errorOffset));
                        return true;
                    }

                    return false;
                }
            }
        }

        Push(Value.Class(cls));
        Push(a);
        CallClosure(closure, 1, chunk, errorOffset);
        return true;
    }

    private Value BuildStackFramesArray(IReadOnlyList<DebugFrame>? capturedFrames = null)
    {
        // Without captured frames, the VM's current call stack is used.
        var frames = capturedFrames ?? GetCallStack();
        var arr = new TelsarenArray();
        _arc.Track(arr);
        foreach (var frame in frames)
        {
            // Each debug frame becomes a StackFrame instance with its name, file and line. The
            // internal name is passed through SanitiseInternalNames before it is stored.
            var sf = new TelsarenInstance(_stackFrameClass);
            _arc.Track(sf);
            var name = Value.Str(RuntimeError.SanitiseInternalNames(frame.Name));
            var file = Value.Str(frame.Location.File);
            var line = Value.Int(frame.Location.Line);
            sf.SetField("Name", name);
            sf.SetField("FileName", file);
            sf.SetField("LineNumber", line);
            // The stored strings and each frame value are retained as they are placed in the
            // object and the array. The returned array value itself is not retained here; the
            // caller retains it.
            RetainValue(name);
            RetainValue(file);
            var frameVal = Value.Obj(sf);
            RetainValue(frameVal);
            arr.Add(frameVal);
        }
        return Value.Array(arr);
    }

    /// <summary>Produce the owned exception value for a caught runtime error,
    /// reusing the last thrown value when it originated from the same error.</summary>
    private Value TakeCaughtExceptionOwned(RuntimeError error)
    {
        // Preserve direct throw/catch identity even when the error has crossed
        // nested compiler handlers. Only a runtime-created error is wrapped.
        if (_lastThrownExceptionValue.IsObject &&
            ReferenceEquals(
                _lastThrownExceptionValue.AsObject.ExceptionProvenance, error))
        {
            // Ownership of the already-retained thrown value passes to the caller, so the field is
            // cleared instead of retaining again.
            var thrown = _lastThrownExceptionValue;
            _lastThrownExceptionValue = Value.NothingValue;
            return thrown;
        }

        // A newly built instance is retained once, giving the caller the same single owned
        // reference as the branch above.
        var value = Value.Obj(CreateExceptionInstanceFromError(error));
        RetainValue(value);
        return value;
    }

    private TelsarenInstance CreateExceptionInstanceFromError(RuntimeError ex)
    {
        // A registered global exception class that derives from the runtime exception class takes
        // precedence. Otherwise the error category picks a built-in class, and any other category
        // falls back to the base runtime exception.
        PreserveRuntimeErrorOrigin(ex);
        var exClass = TryResolveRegisteredRuntimeExceptionClass(ex.ExceptionTypeName)
            ?? ex.Category switch
            {
                ErrorCategory.DivisionByZero => _divisionByZeroExceptionClass,
                ErrorCategory.IndexOutOfRange => _indexOutOfRangeExceptionClass,
                ErrorCategory.TypeMismatch => _typeMismatchExceptionClass,
                ErrorCategory.NothingReference => _nothingReferenceExceptionClass,
                ErrorCategory.InvalidArgument => _invalidArgumentExceptionClass,
                ErrorCategory.KeyNotFound => _keyNotFoundExceptionClass,
                ErrorCategory.IO => _ioExceptionClass,
                ErrorCategory.Network => _networkExceptionClass,
                ErrorCategory.RegEx => _regExExceptionClass,
                ErrorCategory.Shell => _shellExceptionClass,
                ErrorCategory.Database => _databaseExceptionClass,
                ErrorCategory.TaskCancelled => _taskCancelledExceptionClass,
                ErrorCategory.Socket => _socketExceptionClass,
                ErrorCategory.Serial => _serialExceptionClass,
                _ => _runtimeExceptionClass
            };
        // The instance starts with its class defaults, and each field set below releases the
        // default value it replaces.
        var instance = CreateInstanceWithDefaults(exClass);
        instance.ExceptionProvenance = ex;
        // The new message is retained before the old one is released, which matters if the two
        // values refer to the same string.
        RetainValue(Value.Str(ex.Message));
        if (instance.TryGetField("Message", out var oldMessage)) ReleaseValue(oldMessage);
        instance.SetField("Message", Value.Str(ex.Message));
        if (ex.ExtraFields is not null)
        {
            // Extra fields from the error are copied over, with the same retain-new then
            // release-old order.
            foreach (var (field, val) in ex.ExtraFields)
            {
                RetainValue(val);
                if (instance.TryGetField(field, out var old)) ReleaseValue(old);
                instance.SetField(field, val);
            }
        }
        // The frames come from the error's origin call stack when it has one, and from the current
        // call stack otherwise.
        var stackFrames = BuildStackFramesArray(ex.OriginCallStack);
        RetainValue(stackFrames);
        if (instance.TryGetField("StackFrames", out var oldStackFrames)) ReleaseValue(oldStackFrames);
        instance.SetField("StackFrames", stackFrames);
        return instance;
    }

    /// <summary>
    /// Returns the global class named exceptionTypeName only if it is, or inherits from, the
    /// runtime exception class. A missing name, a non-class global or an unrelated class gives
    /// null.
    /// </summary>
    private TelsarenClass? TryResolveRegisteredRuntimeExceptionClass(string exceptionTypeName)
    {
        if (!_globals.TryGetValue(exceptionTypeName, out var global) || !global.IsClass)
            return null;

        var exceptionClass = global.AsClass;
        for (TelsarenClass? current = exceptionClass; current is not null; current = current.Superclass)
        {
            if (ReferenceEquals(current, _runtimeExceptionClass))
                return exceptionClass;
        }

        return null;
    }

    /// <summary>
    /// A faulted task that nothing awaited is being released: at the next quiet point its
    /// exception reaches the App's UnobservedTaskException handlers.
    /// </summary>
    internal void ReportUnobservedTaskFault(TelsarenTask task)
    {
        // Either an already-built exception object or the raw error is kept, so the callback can
        // build an instance later if needed.
        var exception = task.OwnedFailureException;
        var error = task.Error;
        // Keeps the exception alive until the queued callback runs; the callback's finally
        // releases it even when no App instance exists.
        RetainValue(exception);
        EnqueueCallback(vm =>
        {
            try
            {
                if (vm._applicationInstance is not { } app) return;
                // When no exception object is available, one is created from the task error, or
                // from a generic error if the task recorded none.
                var exVal = exception.IsObject ? exception : Value.Obj(vm.CreateExceptionInstanceFromError(error ?? new RuntimeError("The task failed.")));
                vm.FireApplicationEventHandlers(app, "UnobservedTaskException", [exVal], captureIntegerResult: false, routeUnhandledExceptions: true);
            }
            finally
            {
                vm.ReleaseValue(exception);
            }
        });
    }

    /// <summary>
    /// Fires the registered unhandled-exception event. If any handler returns True,
    /// the exception is suppressed and execution continues as though it was handled.
    /// </summary>
    private bool TryFireUnhandledException(TelsarenInstance appInstance, RuntimeError error)
    {
        // Returns false without running anything when the App has no UnhandledException field or
        // it is not an array.
        if (!appInstance.TryGetField(EventRuntimeNames.EventField("Application", "UnhandledException"), out var unhandledEvent) ||
            unhandledEvent.Type != TelsarenType.Array)
        {
            return false;
        }

        var handlers = unhandledEvent.AsArray;
        // An empty handler list is handled before a snapshot is taken, so there is nothing to
        // release on this path.
        if (handlers.Count == 0) return false;

        var snapshot = CaptureEventHandlerSnapshot(unhandledEvent);
        try
        {
            // Prefer the value originally thrown by script code; otherwise
            // build an exception instance from the runtime error.
            Value exVal;
            TelsarenInstance exInstance;
            if (_lastThrownExceptionValue.IsObject)
            {
                // A thrown script object is passed as is, so handlers see the same object that was
                // thrown.
                exVal = _lastThrownExceptionValue;
            }
            else
            {
                exInstance = CreateExceptionInstanceFromError(error);
                exVal = Value.Obj(exInstance);
            }

            var suppressed = false;
            for (var i = 0; i < snapshot.Length; i++)
            {
                var handler = snapshot[i];
                // Only bound-method handlers are invoked; any other entry in the list is skipped.
                if (handler.Type != TelsarenType.BoundMethod) continue;
                var bound = handler.AsBoundMethod;
                // Preserve the originating App while a handler calls HostStop().
                var previousSelf = SaveAndSetEventSelf(bound.Receiver);
                try
                {
                    // Each handler receives the App instance as receiver and the exception as its
                    // single argument. All handlers run even after one has already asked for
                    // suppression.
                    var result = InvokeMethod(bound.Method, Value.Obj(appInstance), [exVal]);
                    // Only a Boolean True suppresses the error; any other return value is ignored.
                    if (result.Type == TelsarenType.Boolean && result.AsBool)
                        suppressed = true;
                }
                finally
                {
                    RestoreEventSelf(previousSelf);
                }
            }

            return suppressed;
        }
        finally
        {
            ReleaseEventHandlerSnapshot(snapshot);
            // Event dispatch is complete; release the retained thrown value.
            if (_lastThrownExceptionValue.IsObject) ReleaseValue(_lastThrownExceptionValue);
            _lastThrownExceptionValue = default;
        }
    }
}
