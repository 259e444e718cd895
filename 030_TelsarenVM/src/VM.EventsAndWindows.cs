/*
 * Turns host application events into script arguments and creates host-facing script values such
 * as file system items, completed tasks and exception objects. It also answers type-assignability
 * questions, fires the script event handlers stored on instances, and keeps the scheduler running
 * while desktop work remains. Firing an event takes a snapshot of the handler array and invokes
 * each bound method. A returned task is pumped through DrainSchedulerWork and _asyncWakeSignal
 * until it settles. A RuntimeError unwinds _sp, _fp and _handlerCount to the values saved before
 * the handlers ran. Every wait loop polls in 100 ms slices and exits on a stop request or when
 * CheckDebuggerIdle reports true.
 */
using Telsaren.DebugProtocol;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Telsaren.VM;

public partial class VM : IDebugInspection, IDebugExecution
{
    /// <summary>
    /// Matching here is a case-sensitive string switch, unlike
    /// GetApplicationEventDeclaringTypeName. OpenDocument passes one argument, an array of
    /// FileSystemItem objects. OpenURL passes the first argument as a string, or an empty string
    /// when there are none. Any other name gets no arguments.
    /// </summary>
    private Value[] BuildApplicationHostEventArgs(PendingApplicationHostEvent hostEvent)
    {
        return hostEvent.Name switch
        {
            "OpenDocument" => [CreateFileSystemItemArray(hostEvent.Arguments)],
            "OpenURL" => [Value.Str(hostEvent.Arguments.FirstOrDefault() ?? "")],
            _ => []
        };
    }

    /// <summary>
    /// Items keep the order of the incoming paths, one per path. An empty sequence still produces
    /// an array, with no items.
    /// </summary>
    private Value CreateFileSystemItemArray(IEnumerable<string> paths)
    {
        var values = new List<Value>();
        foreach (var path in paths)
            values.Add(CreateFileSystemItem(path));

        return CreateArray(values);
    }

    /// <summary>
    /// Throws when the global FileSystemItem is missing or is not a class. No script method runs
    /// here: the instance is tracked, and then only its $path field is set.
    /// </summary>
    private Value CreateFileSystemItem(string path)
    {
        if (!TryGetGlobal("FileSystemItem", out var cls) || cls.Type != TelsarenType.Class)
            throw new InvalidOperationException("FileSystemItem class is not registered.");

        var instance = new TelsarenInstance(cls.AsClass);
        TrackInstance(instance);
        instance.SetField("$path", Value.Str(path));
        return Value.Obj(instance);
    }

    /// <summary>
    /// Host entry point for the same construction, so it throws in the same cases.
    /// </summary>
    public Value CreateFileSystemItemForHost(string path) => CreateFileSystemItem(path);

    /// <summary>
    /// The task comes from CreateTask, so it carries the VM's own retain, and it is marked complete
    /// before the host receives it.
    /// </summary>
    public Value CreateCompletedTaskForHost(Value result)
    {
        var task = CreateTask();
        task.Complete(result);
        return Value.Task(task);
    }

    /// <summary>
    /// Requires _taskClass to be set before the first call. The task is tracked and retained so
    /// that it stays alive while pending. The registered completion callback drops that retain once
    /// the task finishes.
    /// </summary>
    internal TelsarenTask CreateTask()
    {
        var task = new TelsarenTask(_taskClass!);
        _arc.Track(task);
        RetainValue(Value.Task(task));
        task.OnCompleted(completed => ReleaseValue(Value.Task(completed)));
        // That release is the task's own, not an observer.
        task.IsObserved = false;
        return task;
    }

    /// <summary>
    /// Wraps the exception instance built from the runtime error as an object value.
    /// </summary>
    public Value CreateExceptionValueForHost(RuntimeError error)
    {
        return Value.Obj(CreateExceptionInstanceFromError(error));
    }

    /// <summary>
    /// Three checks run in turn: a case-insensitive name match, the script superclass chain, then
    /// source base names from the compilation catalog. The superclass walk starts above the class
    /// itself because the name check already covered it.
    /// </summary>
    public bool IsRuntimeTypeAssignableTo(string actualTypeName, string expectedTypeName)
    {
        if (actualTypeName.Equals(expectedTypeName, StringComparison.OrdinalIgnoreCase))
            return true;

        // Telsaren class assignability follows the runtime class chain.
        if (TryGetGlobal(actualTypeName, out var classValue) &&
            classValue.IsClass)
        {
            for (var current = classValue.AsClass.Superclass; current is not null; current = current.Superclass)
            {
                if (current.Name.Equals(expectedTypeName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        // View assignability follows source inheritance even when the concrete view type
        // is instantiated through the operating-system native backend.
        var currentType = actualTypeName;
        // The visited set stops the walk on a base-name cycle. For example, with A based on B and
        // B based on A, the walk ends when A fails to be added a second time.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (visited.Add(currentType))
        {
            // Example: actual type MyButton has base Button, whose base is Control. If the
            // expected type is Control, the second iteration returns true.
            var baseType = SourceCompilationCatalog.GetTypeBaseName(currentType);
            if (string.IsNullOrWhiteSpace(baseType))
                break;
            if (baseType.Equals(expectedTypeName, StringComparison.OrdinalIgnoreCase))
                return true;
            currentType = baseType;
        }

        return false;
    }

    /// <summary>
    /// Starts at the superclass, so the Application class itself does not count as its own
    /// subclass. The desktop, web and web page checks below start at the class itself. All four
    /// compare class object identity, not names.
    /// </summary>
    private bool IsApplicationSubclass(TelsarenClass klass)
    {
        for (var current = klass.Superclass; current is not null; current = current.Superclass)
        {
            if (ReferenceEquals(current, _applicationClass))
                return true;
        }

        return false;
    }

    private bool IsDesktopApplicationSubclass(TelsarenClass klass)
    {
        for (var current = klass; current is not null; current = current.Superclass)
        {
            if (ReferenceEquals(current, _desktopApplicationClass))
                return true;
        }

        return false;
    }

    private bool IsWebApplicationSubclass(TelsarenClass klass)
    {
        for (var current = klass; current is not null; current = current.Superclass)
        {
            if (ReferenceEquals(current, _webApplicationClass))
                return true;
        }

        return false;
    }

    private bool IsWebPageInstance(TelsarenInstance instance) => IsWebPageClass(instance.Class);

    private bool IsWebPageClass(TelsarenClass klass)
    {
        for (var current = klass; current is not null; current = current.Superclass)
        {
            if (ReferenceEquals(current, _webPageClass))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Picks the declaring type from the event name and discards the success flag returned by the
    /// firing call.
    /// </summary>
    private void FireApplicationEventHandlers(
        TelsarenInstance instance,
        string eventName,
        Value[] args,
        bool captureIntegerResult,
        bool routeUnhandledExceptions)
    {
        FireInstanceEventHandlers(
            instance,
            GetApplicationEventDeclaringTypeName(eventName),
            eventName,
            args,
            captureIntegerResult,
            routeUnhandledExceptions);
    }

    /// <summary>
    /// The instance is both the event source passed to handlers and the storage that holds their
    /// array.
    /// </summary>
    private bool FireInstanceEventHandlers(
        TelsarenInstance instance,
        string declaringTypeName,
        string eventName,
        Value[] args,
        bool captureIntegerResult,
        bool routeUnhandledExceptions,
        WebPageOpeningScope? openingScope = null)
    {
        return FireEventHandlersDuringExecution(
            Value.Obj(instance),
            instance,
            declaringTypeName,
            eventName,
            args,
            captureIntegerResult,
            routeUnhandledExceptions,
            openingScope);
    }

    /// <summary>
    /// Never captures an integer exit code and never routes unhandled exceptions, so a handler's
    /// RuntimeError reaches the caller after the stack has been unwound.
    /// </summary>
    public void InvokeEventForVmLifecycle(
        Value eventSource,
        string declaringTypeName,
        string eventName,
        Value[]? args = null)
    {
        if (!IsOnVmThread)
            throw new InvalidOperationException("VM lifecycle events must run on the VM thread.");
        if (!eventSource.IsObject)
            throw new ArgumentException("An event source must be an Telsaren object.", nameof(eventSource));
        if (string.IsNullOrWhiteSpace(declaringTypeName))
            throw new ArgumentException("An event declaring type is required.", nameof(declaringTypeName));
        if (string.IsNullOrWhiteSpace(eventName))
            throw new ArgumentException("An event name is required.", nameof(eventName));

        FireEventHandlersDuringExecution(
            eventSource,
            eventSource.AsObject,
            declaringTypeName,
            eventName,
            args ?? [],
            captureIntegerResult: false,
            routeUnhandledExceptions: false);
    }

    /// <summary>
    /// Returns true when no handler array exists, or when every handler has run. Returns false only
    /// when a WebPage event's task is cancelled or a stop is requested, and in that case the
    /// remaining handlers are skipped.
    /// </summary>
    private bool FireEventHandlersDuringExecution(
        Value eventSource,
        TelsarenInstance eventStorage,
        string declaringTypeName,
        string eventName,
        Value[] args,
        bool captureIntegerResult,
        bool routeUnhandledExceptions,
        WebPageOpeningScope? openingScope = null)
    {
        var eventField = EventRuntimeNames.EventField(declaringTypeName, eventName);

        if (!eventStorage.TryGetField(eventField, out var eventsValue) ||
            eventsValue.Type != TelsarenType.Array)
            return true;

        // Handlers added or removed while firing do not change this loop. The snapshot is released
        // in the outer finally.
        var handlers = CaptureEventHandlerSnapshot(eventsValue);

        var stackPointer = _sp;
        var framePointer = _fp;
        var handlerCount = _handlerCount;
        // When called inside an executing frame (_fp above zero), draining is told not to resume
        // the active execution.
        var restoreSchedulerWork = _fp > 0;
        var previousOpeningScope = _executingWebPageOpening;
        _executingWebPageOpening = openingScope;
        try
        {
            for (var handlerIndex = 0; handlerIndex < handlers.Length; handlerIndex++)
            {
                // Reset on every iteration because an earlier handler may have changed the current
                // opening scope.
                _executingWebPageOpening = openingScope;
                var handlerValue = handlers[handlerIndex];
                // Entries that are not bound methods are skipped silently.
                if (handlerValue.Type != TelsarenType.BoundMethod)
                    continue;

                var boundMethod = handlerValue.AsBoundMethod;
                try
                {
                    // The method receives the event source, while the bound receiver is installed
                    // as event self for the duration of the call. Both are restored in the finally
                    // block.
                    var savedEventSelf = SaveAndSetEventSelf(boundMethod.Receiver);
                    Value retainedTask = default;
                    try
                    {
                        var invokeResult = InvokeMethod(boundMethod.Method, eventSource, args, false);
                        if (invokeResult.Type == TelsarenType.Task)
                        {
                            // Retained so that the task survives the pumping below. The finally
                            // block releases it even when an error is thrown.
                            retainedTask = invokeResult;
                            RetainValue(retainedTask);
                            var task = invokeResult.AsTask;
                            if (task.State == TaskState.Running)
                            {
                                // The fibre is cleared so scheduler work drained here runs outside
                                // the caller's fibre. It is restored afterwards.
                                var saveFibre = _currentFibre;
                                _currentFibre = null;
                                try
                                {
                                    // If the debugger break fires, the task can still be Running
                                    // when the loop ends, and its result then becomes Nothing.
                                    while (task.State == TaskState.Running && !_stopRequested)
                                    {
                                        // Break if the debugger is paused in an inspectable state.
                                        if (CheckDebuggerIdle()) break;

                                        DrainSchedulerWork(!restoreSchedulerWork);
                                        if (task.State != TaskState.Running || _stopRequested)
                                            break;
                                        _asyncWakeSignal.Wait(100);
                                    }
                                }
                                finally
                                {
                                    _currentFibre = saveFibre;
                                }
                            }

                            // Only events declared by WebPage stop early here. Other declaring
                            // types carry on to the next handler.
                            if ((task.State is TaskState.Cancelled || _stopRequested) &&
                                declaringTypeName.Equals("WebPage", StringComparison.OrdinalIgnoreCase))
                                return false;

                            // A faulted task is rethrown so that the catch below treats it like a
                            // synchronous error.
                            if (task.State == TaskState.Faulted && task.Error is not null)
                                throw TaskErrorForThrow(task);

                            invokeResult = task.State == TaskState.Completed ? task.Result : Value.NothingValue;
                        }

                        // When several handlers return integers, the last one wins. For example,
                        // handlers returning 2 and then 5 leave ExitCode at 5.
                        if (captureIntegerResult && invokeResult.Type == TelsarenType.Integer)
                            ExitCode = (int)invokeResult.AsInt;
                    }
                    finally
                    {
                        ReleaseValue(retainedTask);
                        RestoreEventSelf(savedEventSelf);
                    }
                }
                catch (RuntimeError error)
                {
                    // Unwinds the stack before deciding on routing, so the next handler starts
                    // from the same stack depth as the first.
                    RestoreAfterUnhandledRuntimeError(stackPointer, framePointer, handlerCount);

                    // When routing succeeds, the recorded error is cleared and the loop moves on
                    // to the next handler.
                    if (!routeUnhandledExceptions || !TryFireUnhandledException(eventStorage, error))
                        throw;

                    _lastError = null;
                    _lastErrorCallStack = [];
                }
            }
        }
        finally
        {
            _executingWebPageOpening = previousOpeningScope;
            ReleaseEventHandlerSnapshot(handlers);
        }

        return true;
    }

    /// <summary>
    /// Matching is case-insensitive. Run maps to CommandLineApplication, the six desktop lifecycle
    /// names map to DesktopApplication, and every other name maps to Application.
    /// </summary>
    private static string GetApplicationEventDeclaringTypeName(string eventName)
    {
        if (eventName.Equals("Run", StringComparison.OrdinalIgnoreCase))
            return "CommandLineApplication";

        return eventName.Equals("Opening", StringComparison.OrdinalIgnoreCase) ||
               eventName.Equals("Closing", StringComparison.OrdinalIgnoreCase) ||
               eventName.Equals("NewDocument", StringComparison.OrdinalIgnoreCase) ||
               eventName.Equals("OpenDocument", StringComparison.OrdinalIgnoreCase) ||
               eventName.Equals("OpenURL", StringComparison.OrdinalIgnoreCase) ||
               eventName.Equals("ReopenRequested", StringComparison.OrdinalIgnoreCase)
            ? "DesktopApplication"
            : "Application";
    }

    private void RestoreAfterUnhandledRuntimeError(int stackPointer, int framePointer, int handlerCount)
    {
        // Event handlers run in a nested virtual-call context. An unhandled exception should stop
        // that handler and let the routed host event decide what wider behavior to apply before
        // the original script continues from its own try/catch or host boundary.
        while (_sp > stackPointer)
            ReleaseValue(_stack[--_sp]);
        _fp = framePointer;
        _handlerCount = handlerCount;
    }

    /// <summary>
    /// Entries whose FramePointer equals the given value are kept. Slots that are popped are reset
    /// to default so they hold no stale references.
    /// </summary>
    private void DiscardExceptionHandlersAboveFramePointer(int framePointer)
    {
        while (_handlerCount > 0 && _handlers[_handlerCount - 1].FramePointer > framePointer)
            _handlers[--_handlerCount] = default;
    }

    // Desktop applications keep their scheduler alive while the application is kept alive,
    // windows are open, desktop resources are retained, async operations are pending,
    // or scheduler work is ready to run.
    private void WaitForDesktopExit()
    {
        // Work is drained before the keep-alive conditions are tested. The loop exits as soon as
        // none of them holds.
        while (!_stopRequested && !_gracefulShutdownRequested)
        {
            DrainSchedulerWork();
            if (_stopRequested || _gracefulShutdownRequested)
                break;
            if (KeepAliveAfterLastWindow ||
                _openWindowCount > 0 ||
                _retainedDesktopResources.Count > 0 ||
                _pendingAsyncOps > 0 ||
                HasImmediateSchedulerWork())
            {
                // Desktop lifetime waits must treat already-due one-shot timer
                // dispatch as pending work. Treating that queued script work as
                // idle can close the scheduler before the hosted application's
                // startup callback has a chance to run.
                if (CheckDebuggerIdle())
                    break;
                // Wakes early whenever the signal is released, for example by DecrementWindowCount
                // or ReleaseDesktopResource.
                _asyncWakeSignal.Wait(TimeSpan.FromMilliseconds(100));
                continue;
            }
            break;
        }

        // A graceful shutdown still gets a final drain; only a stop request skips it.
        if (!_stopRequested)
            DrainSchedulerWork();
    }

    /// <summary>
    /// Waits for native work that must complete before returning from a native
    /// platform entry point. Modal dialogs coordinate with the native platform
    /// thread while opaque script fibers remain schedulable, matching Telsaren's
    /// synchronous modal-window contract.
    /// </summary>
    public void WaitForNativeModalTask(Task modalTask)
    {
        // Draining never resumes active execution here, because the caller is inside a native
        // entry point.
        while (!modalTask.IsCompleted && !_stopRequested && !_gracefulShutdownRequested)
        {
            DrainSchedulerWork(resumeActiveExecution: false);
            if (modalTask.IsCompleted || _stopRequested || _gracefulShutdownRequested)
                break;
            if (CheckDebuggerIdle())
                break;
            _asyncWakeSignal.Wait(TimeSpan.FromMilliseconds(100));
        }

        if (!_stopRequested)
            DrainSchedulerWork(resumeActiveExecution: false);
        // GetResult rethrows a faulted or cancelled task's exception. If the loop ended on a stop,
        // a shutdown or the debugger break, an unfinished task is left unobserved.
        if (modalTask.IsCompleted)
            modalTask.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Interlocked keeps the count consistent across threads. Decrementing releases the wake signal
    /// so WaitForDesktopExit re-checks its conditions promptly.
    /// </summary>
    public void IncrementWindowCount() => Interlocked.Increment(ref _openWindowCount);
    public void DecrementWindowCount()
    {
        Interlocked.Decrement(ref _openWindowCount);
        _asyncWakeSignal.Release();
    }

    /// <summary>
    /// The set ensures a single retain per window even when this is called twice for the same
    /// window.
    /// </summary>
    public void RetainOpenWindow(TelsarenInstance windowInstance)
    {
        if (_retainedOpenWindows.Add(windowInstance))
            RetainValue(Value.Obj(windowInstance));
    }

    public void ReleaseOpenWindow(TelsarenInstance windowInstance)
    {
        // A window that was never retained, or was already released, is ignored, so release calls
        // cannot unbalance the count.
        if (!_retainedOpenWindows.Remove(windowInstance))
            return;

        ReleaseValue(Value.Obj(windowInstance));
    }

    private void ReleaseAllRetainedOpenWindows()
    {
        if (_retainedOpenWindows.Count == 0)
            return;

        // Every retained window is released once, and the set is cleared afterwards.
        foreach (var window in _retainedOpenWindows)
            ReleaseValue(Value.Obj(window));
        _retainedOpenWindows.Clear();
    }

    public void RetainDesktopResource(TelsarenInstance resourceInstance)
    {
        if (_retainedDesktopResources.Add(resourceInstance))
            RetainValue(Value.Obj(resourceInstance));
    }

    public void ReleaseDesktopResource(TelsarenInstance resourceInstance)
    {
        if (!_retainedDesktopResources.Remove(resourceInstance))
            return;

        ReleaseValue(Value.Obj(resourceInstance));
        _asyncWakeSignal.Release();
    }

    private void ReleaseAllRetainedDesktopResources()
    {
        if (_retainedDesktopResources.Count == 0)
            return;

        // The set is copied and cleared first, so it is already empty and no longer being
        // enumerated while the releases run.
        var resources = _retainedDesktopResources.ToArray();
        _retainedDesktopResources.Clear();
        foreach (var resourceInstance in resources)
            ReleaseValue(Value.Obj(resourceInstance));
    }

    /// <summary>
    /// Unlike WaitForDesktopExit, there is no final drain after the loop. The method returns once
    /// no async operations are pending and no immediate work is queued.
    /// </summary>
    private void WaitForPendingAsyncOps()
    {
        while (!_stopRequested)
        {
            DrainSchedulerWork();
            if (_pendingAsyncOps <= 0 && !HasImmediateSchedulerWork())
                return;
            if (CheckDebuggerIdle())
                return;

            _asyncWakeSignal.Wait(TimeSpan.FromMilliseconds(100));
        }
    }
}
