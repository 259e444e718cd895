/*
 * Runs a compiled Telsaren program as an application and schedules its async work on a single
 * owner thread. Startup registers the built-in Application, CommandLineApplication and System
 * classes. ExecuteApplication then runs the generated entry, builds the global App class when it
 * is a concrete Application subclass, calls its Run handlers and pumps until idle. Other threads
 * can only enqueue actions through PostCompletion or PostResumption, under the _admission lock;
 * PumpOne runs those actions on the owner thread. Async bodies and native operations are tracked
 * as tasks in _asyncInvocations and _nativeTasks until Settle or CompleteNative releases the
 * table's reference. Quit and stop requests unwind through CompiledStopException, and teardown
 * closes admission before cancelling what is left.
 */
using Telsaren.Compiler;
using Telsaren.VM;
using Telsaren.WorkerProtocol;

namespace Telsaren.CompiledRuntime;

public sealed partial class CompiledExecution : ITelsarenExecution, IExecutionPluginRegistry, IExecutionNativeRegistry,
    IArcLifetimeHost, IExecutionTimerRegistry, IExecutionBufferRegistry, IDisposable, IDebugExecution,
    IDebugInspection, IExecutionIntegerBinaryRegistry, IExecutionDoubleUnaryRegistry
{
    /// <summary>
    /// Instance of the program's App class. It stays Nothing until ExecuteApplication constructs it
    /// and is released again in that method's teardown.
    /// </summary>
    private Value _application = Value.NothingValue;
    /// <summary>
    /// Makes ExecuteApplication single-use for each execution.
    /// </summary>
    private bool _entryExecuted;
    /// <summary>
    /// PumpOne's cursor: while true, queued resumptions are drained before any newly posted
    /// continuation runs.
    /// </summary>
    private bool _resumingBatch;
    private Dictionary<TelsarenClass, IndexerSite>? _indexGetters;
    private Dictionary<TelsarenClass, IndexerSite>? _indexSetters;

    private readonly ArcManager _arc;
    private bool _disposed;
    private bool _disposing;
    private bool _arcAttention;
    private int _finalising;
    private bool _stopRequested;
    /// <summary>
    /// Nonzero while a debugger evaluation is running, and Quit refuses to run then.
    /// </summary>
    private int _debugEvaluation;
    private bool _hostDebuggerAttached;
    private int _parkedDepth;

    public const string MethodCatalogResourceName = "Telsaren.Compiled.MethodCatalog.v1";

    private Dictionary<(TelsarenClass, bool, string), NativePropertySite>? _nativePropertySites;
    private Dictionary<(TelsarenClass, string), NativePropertySite>? _nativePropertySetterSites;

    private ulong _nativeVersion;

    private int _nativeArgumentDepth;

    private object? _profileActivity;

    private ulong _dispatchVersion;

    private Func<Value, string, bool, TimeSpan>? _timerDuration;

    private WorkerRuntimeConfiguration? _workerConfiguration;

    /// <summary>
    /// Set by Quit and by integer results from Run handlers, and returned by ExecuteApplication.
    /// </summary>
    public int ExitCode { get; private set; }

    /// <summary>
    /// Builds the application class hierarchy, the System module with its Architectures enum class,
    /// and both Quit overloads. Application is abstract and declares the AppearanceChanged,
    /// UnhandledException and UnobservedTaskException events; CommandLineApplication inherits them
    /// and adds Run.
    /// </summary>
    private void RegisterApplicationClasses()
    {
        var application = new TelsarenClass("Application") { IsAbstract = true };
        application.DeclareEvent("AppearanceChanged");
        application.DeclareEvent("UnhandledException");
        application.DeclareEvent("UnobservedTaskException");
        RegisterClass(application);
        // The constructor body only returns an owned copy of the receiver, so constructing an
        // Application adds no state of its own.
        Register(new CompiledMethod(
            "builtin:Application.ctor0", "Constructor/", "Application", CompiledMethodKind.Constructor, [],
            SourceLocation.None,
            static (execution, receiver, _) => execution.CopyOwned(receiver)));
        var commandLine = new TelsarenClass("CommandLineApplication");
        commandLine.InheritFrom(application);
        commandLine.DeclareEvent("Run");
        RegisterClass(commandLine);
        RegisterClass(new TelsarenClass("System") { IsModule = true });
        var archClass = new TelsarenClass("System.Architectures") { IsAbstract = true, IsEnum = true };
        // Single throws unless the registry has exactly one definition for the architectures type,
        // so a missing or duplicated entry fails at registration.
        var archDef = BuiltInEnumRegistry.All.Single(d => d.Type == TypeSymbol.SystemArchitectures);
        foreach (var member in archDef.Members)
            archClass.AddDeclaredField(member.Name, Value.Int(member.Value));
        RegisterClass(archClass);
        // Exposes the enum class as System.Architectures through a shared field on the System
        // module.
        RequireClass("System").SharedFields["Architectures"] = Value.Class(archClass);
        RegisterNativeSharedMethod("System", "Quit", 0, (_, args) => Quit(0));
        // Out-of-range codes are rejected instead of being truncated; for example 2147483648
        // raises a TypeMismatch error.
        RegisterNativeSharedMethod("System", "Quit", 1,
            (_, args) => Quit((int)(args[0].AsInt is >= int.MinValue and <= int.MaxValue
                ? args[0].AsInt
                : throw Error("Quit exit code must fit Int32.", ErrorCategory.TypeMismatch))));
    }

    /// <summary>
    /// Never returns normally. It records the code, requests a stop and throws
    /// CompiledStopException, which ExecuteApplication catches and turns into its return value.
    /// </summary>
    private Value Quit(int exitCode)
    {
        if (_debugEvaluation != 0)
            throw new InvalidOperationException("The application cannot quit during debugger evaluation.");
        ExitCode = exitCode;
        RequestStop();
        throw new CompiledStopException();
    }

    public Value ReadApplicationInstanceOwned()
    {
        Check();
        if (_application.IsNothing)
            throw Error("The application instance is not available.", ErrorCategory.InvalidArgument);
        return CopyOwned(_application);
    }

    /// <summary>
    /// Runs the entry and the App lifecycle, then always tears down. Teardown closes callback
    /// admission, stops any pending async work, releases the App instance, closes native callback
    /// queues and collects.
    /// </summary>
    public int ExecuteApplication(
        string entryIdentity,
        IReadOnlyList<string>? arguments = null,
        TimeSpan? timeout = null)
    {
        Check();
        // Rejects a second call, and any call made while a Telsaren turn is active on the frame
        // stack.
        if (_entryExecuted || _frames.Count != 0)
            throw new InvalidOperationException("Application entry requires a fresh, idle execution.");
        _entryExecuted = true;
        // One deadline covers the awaited Run handlers and the final idle loop. With no timeout it
        // is DateTime.MaxValue, which Remaining maps back to null.
        DateTime deadline = timeout is null ? DateTime.MaxValue : DateTime.UtcNow + timeout.Value;
        try
        {
            // The entry's own result is released straight away, so its value never affects
            // ExitCode.
            ReleaseValue(InvokeGeneratedOwned(entryIdentity, default, [], null));
            PumpReadyWork();
            // App must be a concrete class derived from Application. Otherwise no instance is
            // created and only the idle loop runs.
            if (_globals.TryGetValue("App", out Value app) && app.IsClass && !app.AsClass.IsAbstract &&
                IsSubclass(app.AsClass, "Application"))
            {
                _application = ConstructOwned(app.AsClass, []);
                // Script arguments become an array of strings; a null list gives an empty array.
                Value args = CreateArrayOwned((arguments ?? []).Select(Value.Str).ToArray());
                try { RunApplicationHandlers(args, deadline); }
                finally { ReleaseValue(args); }
            }
            RunUntilIdle(Remaining(deadline));
            return ExitCode;
        }
        catch (CompiledStopException) { return ExitCode; }
        finally
        {
            // Closing admission first stops PostCompletion and PostResumption from queueing work
            // while teardown runs.
            lock (_admission) _acceptingCallbacks = false;
            if (_asyncInvocations.Count != 0 || _nativeTasks.Count != 0)
            {
                StopForTeardown();
                StopAsync();
            }
            ReleaseOwned(ref _application);
            EndNativeCallbacks();
            Drain();
            Collect();
        }
    }

    /// <summary>
    /// Converts a deadline into the timeout RunUntilIdle expects. MaxValue gives null (no limit). A
    /// passed deadline gives TimeSpan.Zero, so RunUntilIdle times out as soon as nothing is ready
    /// while work remains.
    /// </summary>
    private static TimeSpan? Remaining(DateTime deadline) =>
        deadline == DateTime.MaxValue ? null : deadline > DateTime.UtcNow ? deadline - DateTime.UtcNow : TimeSpan.Zero;

    /// <summary>
    /// Runs ready actions until PumpOne finds none, and turns a stop request raised by any of them
    /// into CompiledStopException.
    /// </summary>
    private void PumpReadyWork()
    {
        while (PumpOne()) if (StopRequested) throw new CompiledStopException();
    }

    /// <summary>
    /// Non-task results are just copied. A running task is polled by pumping ready work and waiting
    /// up to 10 ms for a new post until it finishes, a stop is requested or the deadline passes. A
    /// faulted task rethrows its error; a cancelled or stopped one yields Nothing.
    /// </summary>
    private Value AwaitEntryResultOwned(Value result, DateTime deadline)
    {
        if (!result.IsTask) return CopyOwned(result);
        var task = result.AsTask;
        while (task.State == TaskState.Running && !StopRequested)
        {
            PumpReadyWork();
            if (task.State != TaskState.Running || StopRequested) break;
            if (DateTime.UtcNow >= deadline) throw new TimeoutException("Application entry did not complete.");
            _continuationReady.WaitOne(10);
        }
        Check();
        if (task.State == TaskState.Faulted) throw TaskError((CompiledTask)task);
        if (task.State != TaskState.Completed) return Value.NothingValue;
        return CopyOwned(task.Result);
    }

    /// <summary>
    /// Invokes every instance handler subscribed to Run, in order, with the argument array. Each
    /// one is awaited to completion. An integer result overwrites ExitCode, so the last handler to
    /// return an integer decides it.
    /// </summary>
    private void RunApplicationHandlers(Value args, DateTime deadline)
    {
        if (!_application.AsObject.TryGetField(EventRuntimeNames.EventField("CommandLineApplication", "Run"),
                out Value run))
            return;
        // The loop walks its own owned reference to the handler array, released in the finally
        // below.
        Value handlers = CopyOwned(run);
        try
        {
            foreach (Value handler in handlers.AsArray)
            {
                if (handler.AsHeapObject is not CompiledCallable callable || callable.Method.Kind != CompiledMethodKind.Instance)
                    continue;
                try
                {
                    Value result = InvokeBody(
                        callable.Method, callable.Receiver, [args], callable, false, false, null, false, true, false, true,
                        eventSource: _application);
                    try
                    {
                        Value value = AwaitEntryResultOwned(result, deadline);
                        try { if (value.IsInt) ExitCode = (int)value.AsInt; }
                        finally { ReleaseValue(value); }
                    }
                    finally { ReleaseValue(result); }
                }
                catch (RuntimeError error)
                {
                    // A failure is swallowed only when an UnhandledException observer reports it
                    // as handled. The loop then continues with the next handler.
                    if (!TryHandleApplicationError(error)) throw;
                    DiscardError(error);
                    continue;
                }
            }
        }
        finally
        {
            ReleaseValue(handlers);
            Drain();
        }
    }

    /// <summary>
    /// Offers a runtime error to the UnhandledException observers and returns true if at least one
    /// returned true. Every observer runs even after one has handled the error. No observers means
    /// false, and the caller rethrows.
    /// </summary>
    private bool TryHandleApplicationError(RuntimeError error)
    {
        Value observers = CopyOwned(ReadFieldBorrowed(
            _application, EventRuntimeNames.EventField("Application", "UnhandledException")));
        Value exception = default;
        try
        {
            if (observers.AsArray.Count == 0) return false;
            exception = ExceptionOwned(error);
            bool handled = false;
            foreach (Value observer in observers.AsArray)
            {
                if (observer.AsHeapObject is not CompiledCallable callable || callable.Method.Kind != CompiledMethodKind.Instance)
                    continue;
                Value result = InvokeBody(
                    callable.Method, callable.Receiver, [exception], callable, false, false, null, false, true, false, true,
                    eventSource: _application);
                try { if (result.IsBool && result.AsBool) handled = true; }
                finally { ReleaseValue(result); }
            }
            return handled;
        }
        catch
        {
            // If an observer itself throws, the original error's record is discarded and the
            // observer's exception propagates in its place.
            DiscardError(error);
            throw;
        }
        finally
        {
            ReleaseValue(exception);
            ReleaseValue(observers);
            Drain();
        }
    }

    public int PendingNativeOperationCount => _nativeTasks.Count;

    /// <summary>Generated calls parked in their public continuation boundary.</summary>
    public int PendingInvocationCount => _asyncInvocations.Count;

    /// <summary>Work accepted by the execution owner but not yet executed.</summary>
    public int QueuedContinuationCount => _continuations.Count + _resumptions.Count;

    /// <summary>
    /// Thread-safe entry point for external producers. Returns false once admission has closed, and
    /// the action is then never run. The signal wakes an owner thread waiting in RunUntilIdle or
    /// AwaitEntryResultOwned.
    /// </summary>
    public bool PostCompletion(Action completion)
    {
        ArgumentNullException.ThrowIfNull(completion);
        lock (_admission)
        {
            if (!_acceptingCallbacks) { return false; }
            _continuations.Enqueue(completion);
            _continuationReady.Set();
            return true;
        }
    }

    /// <summary>
    /// Same admission rule as PostCompletion, but enqueues onto the resumption queue, which PumpOne
    /// handles after the continuation queue.
    /// </summary>
    private bool PostResumption(Action continuation)
    {
        lock (_admission)
        {
            if (!_acceptingCallbacks)
                return false;
            _resumptions.Enqueue(continuation);
            _continuationReady.Set();
            return true;
        }
    }

    /// <summary>
    /// Starts a generated async body and returns the caller's owned Task. The receiver and
    /// arguments are owned by this call: on any failure before the body starts, both are released
    /// here.
    /// </summary>
    public Value StartAsyncOwned(
        Value receiver,
        ReadOnlySpan<Value> arguments,
        int slotCount,
        CompiledAsyncBody body)
    {
        AssertOwner();
        try { CheckAsyncAdmission(); }
        catch { ReleaseValue(receiver); ReleaseArguments(arguments); throw; }
        List<Frame> frameStack = _frames;
        Frame parent = frameStack[^1];
        // Marks the whole parent chain as escaped, since the async frame can outlive the current
        // turn.
        for (Frame? ancestor = parent; ancestor is not null; ancestor = ancestor.Parent) ancestor.Escaped = true;
        var captured = new List<Value>();
        // The receiver is skipped because slot 0 of the new frame already owns it.
        if (!parent.Me.Equals(receiver)) captured.Add(parent.Me);
        if (parent.Callable is not null) captured.Add(Value.Ref(parent.Callable));
        if (parent.TypeArguments is not null) captured.AddRange(parent.TypeArguments.Select(Value.Class));
        Value[] referenced = captured.ToArray();
        CompiledAsyncFrame? frame = null;
        Value captureOwner = default, task = default;
        // transferredArguments stays true until just before the body is called; from then on the
        // body owns the argument values. retainedCaptures records whether the captures need
        // releasing on failure.
        bool transferredArguments = true, retainedCaptures = false;
        try
        {
            RetainAll(referenced);
            retainedCaptures = true;
            frame = new CompiledAsyncFrame(slotCount, referenced);
            frame.Slots[0] = receiver;
            _arc.Track(frame);
            captureOwner = CopyOwned(Value.Ref(frame));
            task = CreateTaskOwned();
            var completion = (CompiledTask)task.AsTask;
            completion.SetFrame(captureOwner);   // The task and frame take separate ownership.
            var invocation = new AsyncInvocation(completion, parent);
            // Second reference: one goes to the caller, and one is held by _asyncInvocations until
            // Settle releases it.
            RetainValue(task);
            _asyncInvocations.Add(completion, invocation);  // The map owns this task.
            _asyncFrames.Add(parent);
            var caller = SynchronizationContext.Current;
            object? suspendedProfileActivity = _profileActivity;
            _profileActivity = completion;
            // The synchronous part of the body runs with the task as the profile activity and an
            // InvocationContext for this invocation. Both are restored afterwards, even if the
            // body throws.
            SynchronizationContext.SetSynchronizationContext(new InvocationContext(this, invocation));
            try
            {
                transferredArguments = false;
                invocation.Body = body(this, frame, [.. arguments]);
                // A body that finishes without suspending is settled before the task is returned.
                if (invocation.Body.IsCompleted) Settle(invocation);
            }
            finally
            {
                ProfileSuspend();
                _profileActivity = suspendedProfileActivity;
                ProfileResume();
                SynchronizationContext.SetSynchronizationContext(caller);
            }
            return task;
        }
        catch
        {
            ReleaseValue(task);
            // Once captureOwner exists the frame holds the receiver and captures, so releasing
            // captureOwner covers them. Only earlier failures release them one by one.
            if (captureOwner.IsNothing)
            {
                ReleaseValue(receiver);
                if (retainedCaptures) ReleaseArguments(referenced);
            }
            throw;
        }
        finally { if (transferredArguments) ReleaseArguments(arguments); ReleaseValue(captureOwner); Drain(); }
    }

    /// <summary>
    /// Runs one stored continuation of a parked invocation on the owner thread. The invocation's
    /// parent frame is pushed so AwaitOwned can find it as the top frame. Resume is cleared first
    /// so that a new await may store the next continuation.
    /// </summary>
    private void Resume(AsyncInvocation invocation, Action continuation)
    {
        AssertOwner();
        if (invocation.Finished) return;
        var caller = SynchronizationContext.Current;
        object? suspendedProfileActivity = _profileActivity;
        _profileActivity = invocation.Task;
        ProfileResume();
        SynchronizationContext.SetSynchronizationContext(new InvocationContext(this, invocation));
        _frames.Add(invocation.Frame);
        try
        {
            invocation.Resume = null;
            continuation();
            if (invocation.Body.IsCompleted) Settle(invocation);
        }
        finally
        {
            ProfileSuspend();
            _profileActivity = suspendedProfileActivity;
            ProfileResume();
            _frames.RemoveAt(_frames.Count - 1);
            SynchronizationContext.SetSynchronizationContext(caller);
            Drain();
        }
    }

    /// <summary>
    /// Finishes an invocation exactly once; the Finished flag makes repeat calls no-ops. The body's
    /// result completes the task, a stop cancels it and a RuntimeError faults it. Any other
    /// exception propagates after the cleanup below.
    /// </summary>
    private void Settle(AsyncInvocation invocation)
    {
        if (invocation.Finished) return;
        invocation.Finished = true;
        invocation.Resume = null;
        try
        {
            var completionOwner = invocation.Body.GetAwaiter().GetResult();
            invocation.Task.Complete(completionOwner);
        }
        catch (CompiledStopException) { invocation.Task.Cancel(); }
        catch (RuntimeError error) { FaultTask(invocation.Task, error); }
        finally
        {
            invocation.Task.DetachFrame();  // Clears the operation's reference; the promise allocation's release follows.
            _asyncInvocations.Remove(invocation.Task);
            _asyncFrames.Remove(invocation.Frame);
            // Releases the reference held by _asyncInvocations, taken in StartAsyncOwned.
            ReleaseValue(Value.Task(invocation.Task));
        }
    }

    /// <summary>
    /// Builds an awaiter for a task created by this execution. The awaiting invocation is the last
    /// registered one whose parent frame is the current top frame, so awaiting outside a generated
    /// async body throws.
    /// </summary>
    public CompiledAwaiter AwaitOwned(Value task)
    {
        Check();
        if (!task.IsTask) throw Error("Await requires a Task value.", ErrorCategory.TypeMismatch);
        if (task.AsTask is not CompiledTask runtime || !ReferenceEquals(runtime.Execution, this))
            throw Error("Can only await a Task belonging to this execution.", ErrorCategory.General);
        var invocation = _asyncInvocations.Values.LastOrDefault(
            i => ReferenceEquals(i.Frame, _frames[^1])) ??
            throw new InvalidOperationException("Await requires a generated async invocation.");
        return new CompiledAwaiter(this, runtime, invocation);
    }

    /// <summary>
    /// Runs at most one queued action per call and returns whether it ran one. Continuations run
    /// first. Once their queue is empty, resumptions run one per call until empty, and only then
    /// are new continuations taken. Example: with continuations [A] and resumptions [R1, R2], if R1
    /// posts C, the calls run A, R1, R2, C and then return false.
    /// </summary>
    public bool PumpOne()
    {
        AssertOwner();
        if (_frames.Count != 0) throw new InvalidOperationException("Cannot pump during an active Telsaren turn.");
        DebugIdle();
        if (StopRequested) return false;
        // A running continuation may post more. Process that newly observable batch in order
        // before polling host I/O again, keeping I/O latency bounded without busy-waiting.
        do
        {
            if (!_resumingBatch)
            {
                if (_continuations.TryDequeue(out Action? completion))
                {
                    completion();
                    Drain();
                    return true;
                }
                _resumingBatch = true;
            }
            if (_resumptions.TryDequeue(out Action? resumption))
            {
                resumption();
                Drain();
                return true;
            }
            _resumingBatch = false;
        }
        while (!_continuations.IsEmpty);
        return false;
    }

    /// <summary>
    /// Pumps while any async invocation, native task or queued action remains. When nothing is
    /// ready it waits up to 10 ms for a post. It throws TimeoutException after the deadline, and on
    /// a stop request it calls StopAsync and returns.
    /// </summary>
    public void RunUntilIdle(TimeSpan? timeout = null)
    {
        AssertOwner();
        if (StopRequested) { StopAsync(); return; }
        DateTime deadline = timeout is null ? DateTime.MaxValue : DateTime.UtcNow + timeout.Value;
        while (_asyncInvocations.Count != 0 || _nativeTasks.Count != 0 ||
               !_continuations.IsEmpty || !_resumptions.IsEmpty)
        {
            if (StopRequested) { StopAsync(); return; }
            if (!PumpOne())
            {
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException("Compiled execution did not reach an idle scheduler boundary.");
                // External producers use PostCompletion, never direct Task mutation.
                // The signal only avoids CPU-spinning while those producers are busy.
                // Even with a lost wake signal, the next short wait gives them a turn.
                _continuationReady.WaitOne(10);
            }
        }
    }

    /// <summary>
    /// Teardown of the scheduler. It closes admission, cancels every pending native task and gives
    /// each invocation parked with a stored continuation one more resume. Queued actions are then
    /// dropped without running, and native callback queues are closed. Snapshots are iterated
    /// because each step removes entries from the live collections.
    /// </summary>
    private void StopAsync()
    {
        AssertOwner();
        lock (_admission)
            _acceptingCallbacks = false;
        foreach (var task in _nativeTasks.ToArray())
            CompleteNative(task, cancelled: true);
        foreach (var invocation in _asyncInvocations.Values.ToArray())
        {
            Action? continuation = invocation.Resume;
            if (continuation is not null) Resume(invocation, continuation);
        }
        while (_continuations.TryDequeue(out _)) { }
        while (_resumptions.TryDequeue(out _)) { }
        _resumingBatch = false;
        EndNativeCallbacks();
    }

    private void RegisterTaskMethods()
    {
        RegisterNativeSharedMethod(
            "Task", "CompletedTask", 0, (_, _) => MakeCompletedTask(Value.NothingValue));
        RegisterNativeSharedMethod(
            "Task", "FromResult", 1, (_, args) => MakeCompletedTask(args[0]));
        // Yield returns a native task that is completed by a posted action, so it finishes on a
        // later pump rather than synchronously.
        RegisterNativeSharedMethod("Task", "Yield", 0, (_, _) =>
        {
            Value taskValue = CreateNativeTaskBorrowed();
            var task = (CompiledTask)taskValue.AsTask;
            PostCompletion(() => CompleteNative(task));
            return taskValue;
        });
        RegisterRemainingTaskMethods();
        RegisterNativeProperty(
            "Task", "IsCompleted", static (_, args) => Value.Bool(args[0].AsTask.IsCompleted));
        RegisterNativeProperty(
            "Task", "IsCompletedSuccessfully",
            static (_, args) => Value.Bool(args[0].AsTask.State == TaskState.Completed));
        // Reading Result before the task finishes raises an error instead of blocking.
        RegisterNativeProperty("Task", "Result", (_, args) =>
        {
            var task = args[0].AsTask;
            if (!task.IsCompleted) throw Error("Task has not finished.", ErrorCategory.General);
            return TaskResultOwned(args[0]);
        });
    }

    /// <summary>
    /// Moves the captured error's exception and field roots onto the task as its error edge, so
    /// they stay reachable. The error record is then discarded and the task is faulted.
    /// </summary>
    private void FaultTask(CompiledTask task, RuntimeError error)
    {
        RuntimeError captured = CaptureError(error);
        if (_errors.TryGetValue(captured, out ErrorRoots? roots))
            task.SetErrorEdge(roots.Exception, roots.Fields);
        DiscardError(captured);
        task.Fault(captured);
    }

    /// <summary>
    /// Recreates a RuntimeError from the task's stored error and restores the exception value held
    /// on the task, so an awaiter sees the same exception object.
    /// </summary>
    private RuntimeError TaskError(CompiledTask task)
    {
        RuntimeError error = CaptureError(task.Error);
        if (!task.ErrorException.IsNothing) ReplaceOwned(ref _errors[error].Exception, task.ErrorException);
        return error;
    }

    /// <summary>
    /// The _nativeTasks entry holds the task's reference, so the returned value is borrowed.
    /// CompleteNative releases that reference.
    /// </summary>
    private Value CreateNativeTaskBorrowed()
    {
        CheckAsyncAdmission();
        Value taskValue = CreateTaskOwned();
        _nativeTasks.Add((CompiledTask)taskValue.AsTask);
        return taskValue;
    }

    /// <summary>
    /// Completes a native task exactly once. A task already removed makes the call a no-op apart
    /// from releasing the result it was given. Cancellation wins over an error, and an error wins
    /// over a result. The registered cleanup runs after the frame is detached, and the task
    /// reference is released even if that cleanup throws.
    /// </summary>
    private void CompleteNative(CompiledTask task, Value ownedResult = default, RuntimeError? error = null, bool cancelled = false)
    {
        AssertOwner();
        // The native completion table owns the task's promise reference.
        if (!_nativeTasks.Remove(task))
        {
            ReleaseValue(ownedResult);
            return;
        }
        try
        {
            if (cancelled) task.Cancel();
            else if (error is not null) FaultTask(task, error);
            else task.Complete(ownedResult);
        }
        finally
        {
            try
            {
                task.DetachFrame();
                if (_nativeCleanups.Remove(task, out Action? cleanup)) RunNativeCleanup(cleanup);
            }
            finally
            {
                // The native operation had exactly one strong reference to the task.
                ReleaseValue(Value.Task(task));
            }
        }
    }

    private Value MakeCompletedTask(Value result)
    {
        Value taskValue = CreateTaskOwned();
        taskValue.AsTask.Complete(CopyOwned(result));
        ReleaseValue(taskValue);
        return taskValue;
    }

    /// <summary>
    /// Resolves name as a first-class value. For objects and classes the order is: a declared or
    /// shared field, then a generated $get_ getter, then a single matching method bound to the
    /// receiver. An overloaded method raises an error. Classes then walk their superclass chain for
    /// native properties or a unique shared native method. Remaining cases end in errors, with a
    /// method suggestion for primitive values.
    /// </summary>
    public Value ReadMemberCallableOwned(Value receiver, string name)
    {
        Check();
        if (receiver.IsNothing)
            throw Error($"Cannot access property '{name}' because the receiver is Nothing.", ErrorCategory.InvalidArgument);
        if (receiver.IsObject || receiver.IsClass)
        {
            TelsarenClass owner = PropertyClass(receiver);
            bool metadata = receiver.IsObject ? owner.HasDeclaredField(name)
                : owner.SharedFields.ContainsKey(name);
            if (metadata) return ReadMetadataPropertyOwned(receiver, name);
            CompiledMethod? getter = FindMember(
                owner, "$get_" + name + "/",
                receiver.IsClass ? CompiledMethodKind.Shared : CompiledMethodKind.Instance);
            if (getter is not null)
                return InvokeBody(getter, receiver.IsClass ? default : receiver, [], null, false, false,
                    null, true, true, false, true);
            // Runtime names carry a "/" suffix. Matching the prefix name + "/" without regard to
            // case makes "count" find "Count/1" but not "CountAll/0".
            var overloaded = GetRuntimeMethods(owner, receiver.IsClass)
                .Where(method => method.RuntimeName.StartsWith(name + "/", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (overloaded.Length == 1)
                return BindOwned(((CompiledMethod)overloaded[0].Handle).Identity,
                    receiver.IsClass ? default : receiver);
            if (overloaded.Length > 1)
                throw Error(receiver.IsClass
                    ? $"Cannot get reference to overloaded shared method '{name}'."
                    : $"Cannot get reference to overloaded method '{name}'.", ErrorCategory.TypeMismatch);
        }
        // Property syntax denotes generic property surfaces only. Native methods
        // are exposed through the value's static type, where name/argument lookup
        // is known by generated code.
        if (receiver.IsClass)
        {
            for (TelsarenClass? current = receiver.AsClass; current is not null; current = current.Superclass)
            {
                if (HasNativeProperty(current.Name, name, true))
                    return InvokeNativeOwned(current.Name, name, NativeMemberKind.SharedProperty, default);
                // A unique shared native method is first-class when used without an invocation.
                // Multiple native overloads remain unambiguous only at their static call sites.
                if (NativeCallableCandidates(current.Name, name, NativeMemberKind.SharedMethod).Length == 1)
                    return ReadNativeCallableOwned(current.Name, name, NativeMemberKind.SharedMethod);
            }
        }
        if (receiver.IsClass && NativeCallableCandidates(receiver.AsClass.Name, name, NativeMemberKind.SharedMethod).Length > 1)
            throw Error($"'{name}' is a method on '{receiver.AsClass.Name}', not a property. Use '{receiver.AsClass.Name}.{name}()' instead.", ErrorCategory.TypeMismatch);
        if (!receiver.IsObject && !receiver.IsClass)
        {
            string? valueType = VM.VM.GetValueTypeName(receiver);
            if (valueType is not null)
            {
                var suggestion = NativeCallableCandidates(valueType, name, NativeMemberKind.InstanceMethod).FirstOrDefault();
                if (suggestion.Value is not null)
                    throw Error($"'{valueType}' has no property '{name}'. Did you mean '{suggestion.Key.Name}()'?", ErrorCategory.TypeMismatch);
                throw Error("Only instances have properties.", ErrorCategory.TypeMismatch);
            }
        }
        throw Error($"Undefined property '{name}'.", ErrorCategory.TypeMismatch);
    }

    /// <summary>
    /// Rejects creation once admission has closed. The queue posts through PostCompletion and
    /// removes itself from _nativeCallbacks when it closes.
    /// </summary>
    public IExecutionNativeCallbacks CreateNativeCallbacks(Action? cleanup = null)
    {
        CheckAsyncAdmission();
        var queue = new NativeCallbackQueue(this, PostCompletion, cleanup, closed => _nativeCallbacks.Remove(closed));
        _nativeCallbacks.Add(queue);
        return queue;
    }

    private void EndNativeCallbacks()
    {
        AssertOwner();
        foreach (NativeCallbackQueue queue in _nativeCallbacks.ToArray())
            queue.Dispose();  // Disposal removes the queue from the owner's set.
    }

    /// <summary>
    /// A live, non-finalized compiled callable of this execution is invoked directly, with source
    /// as its event source. Any other handler goes through the general InvokeOwned path.
    /// </summary>
    public Value InvokeEventHandlerOwned(Value source, Value handler, ReadOnlySpan<Value> arguments)
    {
        Check();
        PropertyClass(source);
        if (handler.AsHeapObject is CompiledCallable callable && ReferenceEquals(callable.Execution, this) &&
            !callable.IsFinalized)
        {
            return InvokeBody(
                callable.Method, callable.Receiver, arguments, callable, false, false, null, false, true, false, true,
                eventSource: source);
        }
        return ((ITelsarenExecution)this).InvokeOwned(handler, arguments);
    }
}
