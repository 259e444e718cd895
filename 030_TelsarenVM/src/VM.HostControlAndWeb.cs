/*
 * Gives embedders and the Web host their entry points into the VM: error raising tied to source
 * locations, native-call error mapping, the application run loop, scheduler and timer suspension,
 * deferred page navigation, asynchronous event dispatch, request-service startup and session
 * objects. Runtime errors take their location from the chunk's SourceMap when the bytecode offset
 * falls inside it, and use SourceLocation.None otherwise. Host work that touches VM state checks
 * the owning thread first. Values kept past one call are balanced by RetainValue and ReleaseValue
 * pairs. Deferred page navigation and hosted event invocations both use the shared
 * _executingWebPageOpening scope and the pending page value.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM.Debugging;
using Telsaren.WorkerProtocol;

namespace Telsaren.VM;

public partial class VM : IDebugInspection, IDebugExecution
{
    /// <summary>
    /// Raises a NothingReference error when the receiver is Nothing, naming the property if one was
    /// given, and a general error otherwise; ThrowRuntimeError always throws, so the second call
    /// runs only for non-Nothing receivers.
    /// </summary>
    private static void ThrowPropertyGetRequiresInstance(Chunk chunk, int offset, Value receiver, string? propertyName = null)
    {
        if (receiver.IsNothing)
        {
            string message = string.IsNullOrEmpty(propertyName)
                ? "Cannot read a property because the receiver is Nothing."
                : $"Cannot read property '{propertyName}' because the receiver is Nothing.";
            ThrowRuntimeError(chunk, offset, message, ErrorCategory.NothingReference);
        }

        ThrowRuntimeError(chunk, offset, "Only instances have properties.");
    }

    /// <summary>
    /// Mirrors the property-read helper for writes, with the same split between a NothingReference
    /// error and a general error.
    /// </summary>
    private static void ThrowPropertySetRequiresInstance(Chunk chunk, int offset, Value receiver, string? propertyName = null)
    {
        if (receiver.IsNothing)
        {
            string message = string.IsNullOrEmpty(propertyName)
                ? "Cannot set a property because the receiver is Nothing."
                : $"Cannot set property '{propertyName}' because the receiver is Nothing.";
            ThrowRuntimeError(chunk, offset, message, ErrorCategory.NothingReference);
        }

        ThrowRuntimeError(chunk, offset, "Only instances have properties.");
    }

    /// <summary>
    /// The offset must index the chunk's SourceMap to give a location; for a map of 10 entries,
    /// offset 10 or -1 yields SourceLocation.None.
    /// </summary>
    private static void ThrowRuntimeError(Chunk chunk, int offset, string message)
    {
        SourceLocation location = offset >= 0 && offset < chunk.SourceMap.Count
            ? chunk.SourceMap[offset]
            : SourceLocation.None;
        throw new RuntimeError(message, location);
    }

    private static void ThrowRuntimeError(Chunk chunk, int offset, string message, ErrorCategory category)
    {
        SourceLocation location = offset >= 0 && offset < chunk.SourceMap.Count
            ? chunk.SourceMap[offset]
            : SourceLocation.None;
        throw new RuntimeError(message, location, category);
    }

    private static void ThrowRuntimeError(Chunk chunk, int offset, string message, ErrorCategory category, string exceptionTypeName)
    {
        SourceLocation location = offset >= 0 && offset < chunk.SourceMap.Count
            ? chunk.SourceMap[offset]
            : SourceLocation.None;
        throw new RuntimeError(message, location, category, exceptionTypeName);
    }

    /// <summary>
    /// Checks the count before it is used as an array length. Each ThrowRuntimeError call throws,
    /// so later checks never see a failed value: -1 fails as InvalidArgument, 3000000000 fails as
    /// too large, and 5 returns 5.
    /// </summary>
    private static int ValidateArrayConstructorCount(Value value, Chunk chunk, int errorOffset)
    {
        if (!value.IsInt)
            ThrowRuntimeError(chunk, errorOffset, "Array constructor count must be an Integer.", ErrorCategory.TypeMismatch);

        long count = value.AsInt;
        if (count < 0)
            ThrowRuntimeError(chunk, errorOffset, "Array constructor count must be greater than or equal to 0.", ErrorCategory.InvalidArgument);
        if (count > int.MaxValue)
            ThrowRuntimeError(chunk, errorOffset, "Array constructor count is too large.", ErrorCategory.InvalidArgument);

        // The cast is exact here because the earlier checks limit the count to 0 through
        // int.MaxValue.
        return (int)count;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private Value CallNativeFunction(NativeFn function, ReadOnlySpan<Value> args, Chunk chunk, int errorOffset)
    {
        // A native function's RuntimeError gets the call site's location only when it carries none
        // and the offset maps to a real location; otherwise the filter is false and the original
        // error passes on unchanged. An InvalidCastException becomes a TypeMismatch RuntimeError
        // at the call site, and other exceptions are not caught.
        try
        {
            return function(this, args);
        }
        catch (RuntimeError error) when (ShouldAttachNativeCallLocation(error, chunk, errorOffset))
        {
            throw CloneRuntimeErrorWithLocation(error, GetSourceLocation(chunk, errorOffset));
        }
        catch (InvalidCastException ex)
        {
            throw new RuntimeError(ex.Message, GetSourceLocation(chunk, errorOffset), ErrorCategory.TypeMismatch);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private Value CallNativeFunction(NativeFunction function, ReadOnlySpan<Value> args, Chunk chunk, int errorOffset)
        => CallNativeFunction(function.Function, args, chunk, errorOffset);

    /// <summary>
    /// Guards the re-throw so locations already set by nested calls are kept and no clone is made
    /// when the call site has no location either.
    /// </summary>
    private static bool ShouldAttachNativeCallLocation(RuntimeError error, Chunk chunk, int offset) =>
        error.Location == SourceLocation.None && GetSourceLocation(chunk, offset) != SourceLocation.None;

    /// <summary>
    /// Unlike ThrowRuntimeError, this accepts a null chunk and returns SourceLocation.None for it.
    /// </summary>
    private static SourceLocation GetSourceLocation(Chunk chunk, int offset) =>
        chunk is not null && offset >= 0 && offset < chunk.SourceMap.Count
            ? chunk.SourceMap[offset]
            : SourceLocation.None;

    /// <summary>
    /// Copies message, category, exception type name, ExtraFields and HostPayload, so only the
    /// location differs from the error being replaced.
    /// </summary>
    private static RuntimeError CloneRuntimeErrorWithLocation(RuntimeError error, SourceLocation location) =>
        new(error.Message, location, error.Category, error.ExceptionTypeName)
        {
            ExtraFields = error.ExtraFields,
            HostPayload = error.HostPayload
        };

    /// <summary>
    /// Object exceptions report their class name; any other value reports the name of the General
    /// error category.
    /// </summary>
    private static string GetExceptionTypeName(Value exception) =>
        exception.IsObject
            ? exception.AsObject.Class.Name
            : RuntimeError.GetExceptionTypeName(ErrorCategory.General);

    /// <summary>
    /// Requests that an embedded application stop at an instruction boundary, and asks an
    /// attached remote debugger to stop as well.
    /// </summary>
    public void RequestApplicationStopForHost()
    {
        RequestStop();
        if (Debugger is RemoteDebugger rd)
            rd.RequestStop();
    }

    /// <summary>
    /// Produces the uncaught exception value for an isolated VM. Catch-block execution nulls its
    /// payload, so prefer ownership moved out of the active error object over its variable slot.
    /// </summary>
    public Value RetainUnhandledExceptionForHost(RuntimeError error)
    {
        // An object here already holds a retain; clearing the field without releasing it moves
        // that claim to the caller.
        if (_lastThrownExceptionValue.IsObject)
        {
            Value retained = _lastThrownExceptionValue;
            _lastThrownExceptionValue = default(Value);
            return retained;
        }

        // When no thrown object is held, a value is built from the error and retained, so in both
        // branches the caller owns one claim.
        Value fallback = CreateExceptionValueForHost(error);
        RetainValue(fallback);
        return fallback;
    }
    // PUBLIC API

    /// <summary>Raised when a native timer callback starts.</summary>
    public Action<TelsarenInstance>? NativeTimerStarting { get; set; }
    /// <summary>Notifications raised when foreground timers are suspended or resumed.</summary>
    public Action? ForegroundTimersSuspend { get; set; }
    /// <summary>
    /// Both actions are optional; the host helpers below invoke them with null-conditional calls,
    /// so nothing happens when they are unset.
    /// </summary>
    public Action? ForegroundTimersResume { get; set; }

    /// <summary>
    /// Suspends ordinary ready-task completions until the current synchronous Web request
    /// finishes. Already-running native operations still settle their linked Telsaren Tasks.
    /// </summary>
    public void SuspendSchedulerForHost()
    {
        // The flag is plain state read by scheduler code, so changes are limited to the VM thread.
        if (!IsOnVmThread) throw new InvalidOperationException("Scheduler suspension requires the VM thread.");
        _schedulerSuspended = true;
    }

    /// <summary>Resumes ordinary scheduler work after a Web request's synchronous execution.</summary>
    public void ResumeSchedulerForHost()
    {
        if (!IsOnVmThread) throw new InvalidOperationException("Scheduler resumption requires the VM thread.");
        _schedulerSuspended = false;
    }

    public bool IsSchedulerSuspendedForHost => _schedulerSuspended;

    /// <summary>Temporarily disables ordinary foreground timers for an active request-service call.</summary>
    public void SuspendForegroundTimersForHost()
    { ForegroundTimersSuspend?.Invoke(); }

    /// <inheritdoc cref="SuspendForegroundTimersForHost"/>
    public void ResumeForegroundTimersForHost()
    { ForegroundTimersResume?.Invoke(); }

    /// <summary>
    /// Owns a Web/native VM on the current thread and drains deferred Telsaren/native/channel callbacks
    /// until <paramref name="keepRunning"/> describes a lifecycle shutdown.
    /// </summary>
    public void RunApplicationForHost(Action start, Func<bool> keepRunning, Action cleanup)
    {
        // A thread id of 0 means no owner; a second concurrent run, or a nested run on the same
        // thread, is rejected before any state changes.
        if (_ownerThreadId != 0) throw new InvalidOperationException("The VM already has an execution owner.");
        _ownerThreadId = Environment.CurrentManagedThreadId;
        try
        {
            start();
            // The loop stops when a stop is requested or the host's predicate returns false. When
            // CheckDebuggerIdle returns true, nothing else runs in that pass before the conditions
            // are checked again.
            while (!_stopRequested && keepRunning())
            {
                if (CheckDebuggerIdle())
                {
                }
                else
                {
                    DrainSchedulerWork();
                    // Re-checks after draining so a shutdown caused by the drained work does not
                    // wait on the signal; the wait is bounded at 20 milliseconds, so keepRunning
                    // is polled even without a wake-up.
                    if (!_stopRequested && keepRunning())
                        _asyncWakeSignal.Wait(20);
                }
            }
        }
        finally
        {
            // The nested finally runs teardown even when cleanup throws, and clears the owner last
            // so a later run can claim the VM only after Reset has finished.
            try { cleanup(); }
            finally
            {
                ReleaseApplicationInstanceRetain();
                _applicationInstance = null;
                DrainCleanupForHost();
                Reset();
                _pendingLifecycleCallbacks.Clear();
                _ownerThreadId = 0;
            }
        }
    }

    /// <summary>Installs an Application before invoking its Startup event.</summary>
    public void SetApplicationForHost(TelsarenInstance instance)
    {
        // Managed thread ids are positive, so this fails unless called on the thread inside
        // RunApplicationForHost, for example from its start action.
        if (_ownerThreadId != Environment.CurrentManagedThreadId)
            throw new InvalidOperationException("Application ownership requires the VM thread.");
        SetApplicationInstance(instance);
    }

    private bool WebNavigationEnding =>
        _stopRequested || _webShutdownRequested || _gracefulShutdownRequested;

    /// <summary>
    /// Starts a fresh redirect chain: the count returns to zero and the trace restarts with the
    /// first page's class name.
    /// </summary>
    private void BeginWebPageNavigation(TelsarenInstance page)
    {
        _webPageRedirectCount = 0;
        _webPageRedirectTrace.Clear();
        RecordWebPageRoute(page);
    }

    private void RecordWebPageRoute(TelsarenInstance page)
    {
        // Keeps at most the 8 most recent class names; recording a ninth page drops the oldest.
        if (_webPageRedirectTrace.Count == 8)
            _webPageRedirectTrace.Dequeue();
        _webPageRedirectTrace.Enqueue(page.Class.Name);
    }

    private void DeferWebPageNavigation(TelsarenInstance page)
    {
        // The limit is checked before the new page is stored, and the message shows the recent
        // trace followed by the page that was refused.
        if (_webPageRedirectCount >= MaxWebPageRedirects)
            throw new RuntimeError(
                $"Web page navigation exceeded the limit of {MaxWebPageRedirects} Opening redirects. " +
                $"Recent route: {string.Join(" -> ", _webPageRedirectTrace)} -> {page.Class.Name}.",
                SourceLocation.None, ErrorCategory.InvalidArgument);
        Value value = Value.Obj(page);
        // The new page is retained before the previous pending page is released, so re-deferring
        // the same page never drops its last claim in between.
        RetainValue(value);
        ReleaseValue(_pendingOpeningWebPage);
        _pendingOpeningWebPage = value;
    }

    private WebPageOpeningScope BeginWebPageOpening()
    {
        // Installing a new scope makes any earlier scope stale; CompleteWebPageOpening ignores
        // completions from stale scopes.
        WebPageOpeningScope scope = new WebPageOpeningScope();
        _webPageOpeningScope = scope;
        return scope;
    }

    /// <summary>
    /// Returns true only when this scope is current and a redirect page is still pending. For
    /// example, if page A's Opening defers page B and succeeds, the count becomes 1, the trace
    /// reads A then B, and true is returned. A failure or an ending navigation drops the pending
    /// page first, so false follows.
    /// </summary>
    private bool CompleteWebPageOpening(WebPageOpeningScope scope, bool successful)
    {
        scope.Active = false;
        if (!ReferenceEquals(_webPageOpeningScope, scope))
            return false;
        _webPageOpeningScope = null;
        if (!successful || WebNavigationEnding)
            ClearDeferredWebPageNavigation();
        if (!_pendingOpeningWebPage.IsObject)
            return false;
        _webPageRedirectCount++;
        RecordWebPageRoute(_pendingOpeningWebPage.AsObject);
        return true;
    }

    private void ClearDeferredWebPageNavigation()
    {
        // Deactivates any current scope and clears the field before releasing, so the VM never
        // holds the released value.
        WebPageOpeningScope? scope = _webPageOpeningScope;
        if (scope is not null)
            scope.Active = false;
        _webPageOpeningScope = null;
        Value pending = _pendingOpeningWebPage;
        _pendingOpeningWebPage = default(Value);
        ReleaseValue(pending);
    }

    private void NotifyWebPageDeactivating(TelsarenInstance page)
    {
        try { WebPageDeactivating?.Invoke(page); }
        catch
        {
            // The outgoing page's URL is already removed; cleanup failures cannot restore it.
        }
    }

    /// <summary>
    /// Runs a snapshot of event handlers in order for the Web host and reports the outcome once
    /// through the completion callback. A handler that returns a running task suspends the walk,
    /// and its completion resumes the walk through the VM callback queue.
    /// </summary>
    private sealed class HostedWebEventInvocation
    {
        private readonly VM _vm;
        private readonly Value _eventSource;
        private readonly Value[] _handlers;
        private readonly Value[] _args;
        /// <summary>
        /// Receives the last result, an error or null, and a cancelled flag, and is invoked at most
        /// once, guarded by _completed.
        /// </summary>
        private readonly Action<Value, RuntimeError?, bool> _completion;
        private readonly CancellationToken _cancellationToken;
        private CancellationTokenRegistration _cancellationRegistration;
        private Value _pendingTaskValue;
        private Value _lastResult = Value.NothingValue;
        /// <summary>
        /// Index of the next handler to run; it is advanced before the call, so a resumed walk
        /// starts after the handler that suspended it.
        /// </summary>
        private int _index;
        private bool _completed;
        private readonly WebPageOpeningScope? _openingScope;

        public HostedWebEventInvocation(
            VM vm,
            Value eventSource,
            Value[] handlers,
            Value[] args,
            Action<Value, RuntimeError?, bool> completion,
            CancellationToken cancellationToken,
            WebPageOpeningScope? openingScope = null)
        {
            _openingScope = openingScope;
            _vm = vm;
            _eventSource = eventSource;
            _handlers = handlers;
            _args = args;
            _completion = completion;
            _cancellationToken = cancellationToken;
            // Registers the invocation and retains the source and arguments; ReleaseClaims undoes
            // each of these, and also releases the handler array, which is not retained here.
            _vm._hostedWebEventInvocations.Add(this);
            _vm.RetainValue(_eventSource);
            foreach (Value argument in _args)
                _vm.RetainValue(argument);
        }

        public void Start()
        {
            // Cancellation only queues Continue on the VM's callback queue; the queued Continue
            // then sees the cancelled token and completes as cancelled.
            if (_cancellationToken.CanBeCanceled)
            {
                _cancellationRegistration = _cancellationToken.Register(() => _vm.EnqueueCallback(
                    _ => Continue()));
            }
            Continue();
        }

        private void Continue()
        {
            if (_completed) return;
            InterruptedExecutionState? preservedState = null;
            bool hasTopLevelExecutionState =
                _vm._sp > 0 || _vm._fp > 0 || _vm._handlerCount > 0 ||
                _vm._openUpvalues is not null || _vm._currentFibre is not null;
            // Web work can arrive while another VM operation owns the stacks. Preserve that
            // interrupted top-level execution, run this event on a clean stack, then restore
            // the original state so the outer operation can resume unchanged.
            if (hasTopLevelExecutionState)
            {
                preservedState = _vm.CaptureInterruptedExecutionState();
                _vm.ClearActiveExecutionState();
            }

            // Installs this invocation's opening scope for the run and restores the previous scope
            // afterwards, even if the run throws.
            WebPageOpeningScope? preservedOpeningScope = _vm._executingWebPageOpening;
            _vm._executingWebPageOpening = _openingScope;
            try { ContinueIsolated(); }
            finally
            {
                _vm._executingWebPageOpening = preservedOpeningScope;
                if (preservedState is { } state)
                    _vm.RestoreInterruptedExecutionState(state);
            }
        }

        private void ContinueIsolated()
        {
            // A cancelled token ends the invocation before any further handler runs, including one
            // whose task just finished.
            if (_cancellationToken.IsCancellationRequested)
            {
                Complete(Value.NothingValue, null, cancelled: true);
                return;
            }
            try
            {
                // Resuming after a suspended handler: the held claim on the task is released
                // first. A faulted task goes to the error path, a cancelled one completes as
                // cancelled, and a completed one supplies the last result before the walk goes on.
                if (_pendingTaskValue.IsTask)
                {
                    TelsarenTask pending = _pendingTaskValue.AsTask;
                    _vm.ReleaseValue(_pendingTaskValue);
                    _pendingTaskValue = default(Value);
                    if (pending.State == TaskState.Faulted)
                        throw pending.Error is not null ? _vm.TaskErrorForThrow(pending) :
                            new RuntimeError("The asynchronous event handler failed.", SourceLocation.None);
                    if (pending.State == TaskState.Cancelled)
                    { Complete(Value.NothingValue, null, cancelled: true); return; }
                    if (pending.State == TaskState.Completed)
                        _lastResult = pending.Result;
                }

                while (_index < _handlers.Length)
                {
                    // A synchronous handler may navigate before its remaining subscribers execute.
                    _vm._executingWebPageOpening = _openingScope;
                    Value handler = _handlers[_index++];
                    Value result;
                    // A bound method is invoked with the event source and arguments while its
                    // receiver is installed as the event self; the previous self is restored even
                    // if the handler throws.
                    if (handler.IsBoundMethod)
                    {
                        TelsarenBoundMethod bound = handler.AsBoundMethod;
                        Value bs = _vm.SaveAndSetEventSelf(bound.Receiver);
                        try { result = _vm.InvokeMethod(bound.Method, _eventSource, _args); }
                        finally { _vm.RestoreEventSelf(bs); }
                    }
                    else
                    {
                        result = _vm.CallFromNative(handler, _args);
                    }
                    // For handlers [A, B, C] where B returns a running task, _index is already 2,
                    // so the callback queued on completion goes on to C.
                    if (result.IsTask && result.AsTask.State == TaskState.Running)
                    {
                        _pendingTaskValue = result;
                        _vm.RetainValue(result);
                        result.AsTask.OnCompleted(_ => _vm.EnqueueCallback(__ => Continue()));
                        return;
                    }
                    if (result.IsTask)
                    {
                        TelsarenTask task = result.AsTask;
                        if (task.State == TaskState.Faulted)
                            throw task.Error is not null ? _vm.TaskErrorForThrow(task) :
                                new RuntimeError("The asynchronous event handler failed.", SourceLocation.None);
                        if (task.State == TaskState.Cancelled)
                        { Complete(Value.NothingValue, null, cancelled: true); return; }
                        // A task that finished in a state other than Completed, Faulted or
                        // Cancelled counts as a Nothing result.
                        result = task.State == TaskState.Completed ? task.Result : Value.NothingValue;
                    }
                    _lastResult = result;
                }
                Complete(_lastResult, null, cancelled: false);
            }
            catch (RuntimeError ex) { Complete(Value.NothingValue, ex, cancelled: false); }
            catch (QuitException qx)
            {
                // A graceful quit keeps its exit code and shuts the Web application down
                // instead of being reported as a page error.
                _vm.ExitCode = qx.ExitCode;
                _vm.RequestWebApplicationShutdown();
                Complete(Value.NothingValue, null, cancelled: false);
            }
            catch (InvalidCastException ex)
            { Complete(Value.NothingValue, _vm.CreateInternalTypeMismatchError(ex), cancelled: false); }
        }

        /// <summary>
        /// Completes as cancelled; it does nothing if the invocation already completed.
        /// </summary>
        public void Abandon() => Complete(Value.NothingValue, null, cancelled: true);

        /// <summary>
        /// Releases every claim taken by the constructor and a still-held pending task, and removes
        /// the invocation from the VM's active set.
        /// </summary>
        private void ReleaseClaims()
        {
            _vm._hostedWebEventInvocations.Remove(this);
            _cancellationRegistration.Dispose();
            if (_pendingTaskValue.IsTask)
            {
                _vm.ReleaseValue(_pendingTaskValue);
                _pendingTaskValue = default(Value);
            }
            _vm.ReleaseEventHandlerSnapshot(_handlers);
            foreach (Value argument in _args)
                _vm.ReleaseValue(argument);
            _vm.ReleaseValue(_eventSource);
        }

        private void Complete(Value result, RuntimeError? error, bool cancelled)
        {
            // Claims are released before the completion runs. The opening scope is cleared during
            // the callback, so code it triggers is not tied to this invocation's opening.
            if (_completed) return;
            _completed = true;
            ReleaseClaims();
            WebPageOpeningScope? preservedOpeningScope = _vm._executingWebPageOpening;
            _vm._executingWebPageOpening = null;
            try { _completion(result, error, cancelled); }
            finally { _vm._executingWebPageOpening = preservedOpeningScope; }
        }
    }

    /// <summary>
    /// Holds a host event name with its string arguments.
    /// </summary>
    private sealed record PendingApplicationHostEvent(
        string Name,
        string[] Arguments);

    /// <summary>True when this isolate can run Web API requests without a mounted page.</summary>
    public bool IsHostedWebRequestService => _hostedWebRequestServiceMode;

    /// <summary>
    /// Starts the application-owned request-service scope without invoking Application.Load,
    /// Startup, Open, or Navigating. Package configuration, not Telsaren code, supplies the handler.
    /// </summary>
    public HostedWebExecutionResult StartHostedWebRequestService(string handlerTypeName)
    {
        // Argument errors throw, but a missing or unsuitable handler class returns a faulted
        // result through FaultHostedWeb instead.
        if (_hostedWebStarted)
            throw new InvalidOperationException("This Web isolate has already been started.");
        if (string.IsNullOrWhiteSpace(handlerTypeName))
            throw new ArgumentException("A request handler type name is required.", nameof(handlerTypeName));
        if (!TryGetGlobal(handlerTypeName, out Value handlerClass) || !handlerClass.IsClass)
        {
            return FaultHostedWeb(new RuntimeError(
                $"The configured Web request handler class '{handlerTypeName}' does not exist in this application.",
                SourceLocation.None, ErrorCategory.InvalidArgument));
        }

        TelsarenClass klass = handlerClass.AsClass;
        // The superclass walk includes the class itself, so the base handler class qualifies as
        // long as it is not abstract.
        if (klass.IsAbstract || !IsWebRequestHandlerSubclass(klass))
        {
            return FaultHostedWeb(new RuntimeError(
                $"The configured Web request handler class '{handlerTypeName}' must be a concrete WebRequestHandler subclass.",
                SourceLocation.None, ErrorCategory.InvalidArgument));
        }

        // Service state is set only after both checks pass, so a rejected class leaves the isolate
        // unstarted.
        _hostedWebRequestServiceMode = true;
        _hostedWebStarted = true;
        _hostedWebEnded = false;
        _hostedWebStartupComplete = true;
        _hostedWebLifecycleOperationPending = false;
        _hostedWebShutdownInProgress = false;
        _hostedWebDeferredError = null;
        return new HostedWebExecutionResult(HostedWebExecutionState.Ready, null);
    }

    /// <summary>
    /// Creates a fresh request handler with an empty instance-extension surface.
    /// Field initializers still run; method extensions are intentionally absent.
    /// </summary>
    public Value CreateWebRequestHandlerInstance(string handlerTypeName)
    {
        // Unlike startup, a missing class here throws a RuntimeError instead of returning a
        // faulted result.
        if (!_hostedWebRequestServiceMode)
            throw new InvalidOperationException("This VM is not a Web request-service isolate.");
        if (!TryGetGlobal(handlerTypeName, out Value handlerClass) || !handlerClass.IsClass)
        {
            throw new RuntimeError(
                $"The configured Web request handler class '{handlerTypeName}' does not exist in this application.",
                SourceLocation.None, ErrorCategory.InvalidArgument);
        }
        // Constructs through CreateInstanceFromNative with no arguments; each call gives a new
        // handler.
        return CreateInstanceFromNative(handlerClass.AsClass, Array.Empty<Value>());
    }

    /// <summary>
    /// Creates a built-in intrinsic instance for embedder-owned objects. Fields use their declared
    /// defaults; no user constructor or instance extension participates.
    /// </summary>
    public Value CreateBuiltInInstanceForHost(string typeName)
    {
        if (!TryGetGlobal(typeName, out Value typeValue) || !typeValue.IsClass)
        {
            throw new RuntimeError($"The intrinsic class '{typeName}' is unavailable.",
                SourceLocation.None, ErrorCategory.InvalidArgument);
        }
        // The instance is created with defaults and not retained here.
        return Value.Obj(CreateInstanceWithDefaults(typeValue.AsClass));
    }

    private bool IsWebRequestHandlerSubclass(TelsarenClass klass)
    {
        for (TelsarenClass? current = klass; current is not null; current = current.Superclass)
        {
            if (ReferenceEquals(current, _webRequestHandlerClass)) return true;
        }
        return false;
    }

    /// <summary>
    /// The live Application instance for this embedded Web VM, or <c>Nothing</c> when none
    /// exists (CLI run, or no <c>Load</c> ran). Backs <c>WebApplication.Current</c>.
    /// </summary>
    
    public Value GetWebApplicationForHost() =>
        _applicationInstance is null ? Value.NothingValue : Value.Obj(_applicationInstance);

    /// <summary>
    /// The stored text is trimmed and used only when non-empty and within the maximum length; "
    /// Bye  " yields "Bye", while whitespace alone yields the default message.
    /// </summary>
    public string GetWebSessionEndedMessage()
    {
        string message = _webSessionEndedMessage.Trim();
        return message.Length is > 0 and <= MaximumWebSessionEndedMessageLength
            ? message
            : DefaultWebSessionEndedMessage;
    }

    /// <summary>
    /// Stores the text as given; trimming and length rules apply only when it is read.
    /// </summary>
    internal void SetWebSessionEndedMessage(string value)
        => _webSessionEndedMessage = value;


    /// <summary>
    /// Telsaren-visible page session identity. Backs generated <c>WebSession.Current</c>.
    /// </summary>
    public Value GetWebSessionForHost()
    {
        // Without a session context the result is Nothing. Otherwise the instance is created once,
        // retained once, and the same object is returned on later calls without another retain.
        if (_webSessionContext is null) return Value.NothingValue;
        if (_webSessionInstance is not null) return Value.Obj(_webSessionInstance);
        _webSessionInstance = CreateInstanceWithDefaults(_webSessionClass);
        Value value = Value.Obj(_webSessionInstance);
        RetainValue(value);
        _webSessionInstanceRetained = true;
        return value;
    }

    /// <summary>
    /// Drops the single retain taken by GetWebSessionForHost; the flag makes repeated calls
    /// harmless.
    /// </summary>
    private void ReleaseWebSessionInstance()
    {
        if (!_webSessionInstanceRetained || _webSessionInstance is null) return;
        _webSessionInstanceRetained = false;
        ReleaseValue(Value.Obj(_webSessionInstance));
        _webSessionInstance = null;
    }

    /// <summary>
    /// Deferred through the callback queue. While a hosted Web run is active, the event is
    /// dispatched asynchronously and its errors are reported; otherwise it is invoked synchronously
    /// through InvokeEventForHost.
    /// </summary>
    private void OnWebSessionIdentityChanged()
        => EnqueueCallback(vm =>
        {
            Value session = vm.GetWebSessionForHost();
            if (!session.IsObject) return;
            if (_hostedWebStarted && !_hostedWebEnded)
            {
                vm.BeginInvokeEventForHostedWeb(session, "WebSession", "IdentityChanged",
                    Array.Empty<Value>(), (_, error, _) =>
                    {
                        if (error is not null) vm.ReportRuntimeError(error);
                    });
            }
            else
            {
                vm.InvokeEventForHost(session, "WebSession", "IdentityChanged");
            }
        });
    

    /// <summary>
    /// Builds a tracked instance whose project id, name and identifier fields come from the
    /// descriptor, keyed by the identifier in the returned pair.
    /// </summary>
    private System.ValueTuple<string, Value> CreateWorkerProjectEntry(WorkerDescriptor worker)
    {
        TelsarenInstance instance = new TelsarenInstance(_workerProjectClass);
        TrackInstance(instance);
        instance.SetField("$projectId", Value.Str(worker.ProjectId));
        instance.SetField("$name", Value.Str(worker.Name));
        instance.SetField("$identifier", Value.Str(worker.Identifier));
        return (worker.Identifier, Value.Obj(instance));
    }

    /// <summary>
    /// Captures the stack pointer, frame pointer, frame array, handler count, open upvalue chain
    /// and running flag of an interrupted call.
    /// </summary>
    private readonly record struct ReentrantCallState(int StackPointer, int FramePointer, CallFrame[] Frames, int HandlerCount,
        TelsarenUpvalue? OpenUpvalues, bool IsRunning);

    // STATIC

    /// <summary>
    /// The installed Telsaren runtime version, derived from the executing assembly version.
    /// </summary>
    public static string DefaultTelsarenVersion { get; } =
        typeof(VM).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
