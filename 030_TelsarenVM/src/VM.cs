/*
 * Runs a Telsaren VM isolate as a hosted Web application that an outside scheduler drives one turn
 * at a time, and exposes the host-facing configuration surface of the VM.
 * StartHostedWebApplication builds the App instance and fires WebApplication.Opening. The host
 * then calls PumpHostedWebApplication again and again; each call drains callbacks, host events,
 * queued page activations, ready fibres and pending destructions, runs any live frames, and
 * reports Ready, Waiting, Finished or Faulted. Page navigation is an asynchronous chain of the
 * current page's Closing, then the new page's Opening and Opened, with each step continuing in a
 * completion callback. The flags _hostedWebLifecycleOperationPending and
 * _webPageTransitionInProgress hold back new activations and shutdown while a step is in flight,
 * and unhandled errors wait in _hostedWebDeferredError until a pump or start check turns them into
 * a fault.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Telsaren.VM.Debugging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Telsaren.Compiler;

namespace Telsaren.VM;

// ============================================================================
// VM class
// ============================================================================

public partial class VM : IDebugInspection, IDebugExecution
{
    /// <summary>Execution surface. <see cref="VmExecutionAdapter"/> wraps this VM.</summary>
    private ITelsarenExecution? _nativeExecution;

    /// <summary>
    /// Set once StartHostedWebApplication has created the App instance. Together with
    /// _hostedWebEnded it decides IsHostedWebExecution and whether NotifyHostedWebWorkAvailable
    /// signals the host at all.
    /// </summary>
    private bool _hostedWebStarted;
    private bool _hostedWebEnded;
    /// <summary>
    /// Becomes true only when ProcessPendingHostedWebPageActivations finds the activation queue
    /// empty. Until then HasHostedWebWork keeps reporting work, so the host keeps pumping the
    /// startup navigation.
    /// </summary>
    private bool _hostedWebStartupComplete;
    /// <summary>
    /// True while a lifecycle event (an Opening, Opened or Closing) has been dispatched and its
    /// completion has not yet cleared it. While it is set, shutdown is postponed, page activations
    /// are skipped, graceful shutdown will not begin, and DescribeHostedWebState reports Waiting
    /// instead of Ready.
    /// </summary>
    private bool _hostedWebLifecycleOperationPending;
    private bool _hostedWebShutdownInProgress;
    /// <summary>
    /// Error parked by HandleHostedLifecycleError when the App does not handle it. Start and each
    /// pump check it at fixed points, clear it, and report it through FaultHostedWeb.
    /// </summary>
    private RuntimeError? _hostedWebDeferredError;
    /// <summary>
    /// Abort action for the page transition in flight. AbandonHostedWebPageTransition invokes it,
    /// and it releases the retained target page only if that transition never completed.
    /// </summary>
    private Action? _hostedWebTransitionAbort;
    private bool _debuggerExpressionRootCallPending;

    public const int MaxCallDepth = 1024;
    public const int MaxStackSize = 65536;
    private int _sp;
    private int _fp;
    private int _globalSlotCount;
    private TelsarenUpvalue? _openUpvalues;
    private TelsarenFibre? _currentFibre;
    private RuntimeError? _lastError;
    private Value _lastThrownExceptionValue;
    internal const int MaxHandlers = 256;
    private int _handlerCount;
    private Telsaren.WorkerProtocol.WorkerRuntimeConfiguration? _workerRuntimeConfiguration;

    private TelsarenInstance? _applicationInstance;
    private bool _applicationInstanceRetained;
    private bool _desktopApplicationClosingFired;
    private volatile int _openWindowCount;
    private TelsarenInstance? _activeWebPage;
    private bool _activeWebPageRetained;
    private bool _webApplicationSelectedPage;
    private bool _webLifecycleRunning;
    private bool _webPageTransitionInProgress;
    private IWebSessionContext? _webSessionContext;
    private TelsarenInstance? _webSessionInstance;
    private bool _webSessionInstanceRetained;
    /// <summary>
    /// Either shutdown flag makes a pump finish gracefully, but only once no lifecycle operation is
    /// pending.
    /// </summary>
    private volatile bool _webShutdownRequested;
    private volatile bool _gracefulShutdownRequested;
    private bool _deferPendingHostEventsUntilDesktopStartupCompletes;
    private volatile bool _schedulerSuspended;
    /// <summary>
    /// Managed thread id of the scheduler worker now running the isolate. RunHostedWebOwned treats
    /// 0 as unowned, sets the id for the duration of a call and then restores it.
    /// </summary>
    private volatile int _ownerThreadId;
    private volatile bool _synchronousCallbacksExecutionEnded;
    /// <summary>
    /// A non-zero count of outstanding async operations makes an otherwise idle hosted isolate
    /// report Waiting rather than Ready.
    /// </summary>
    private volatile int _pendingAsyncOps;

    /// <summary>
    /// Explicit debugger interface member that hands the frame index, expression and policy
    /// straight to DebuggerExpressionEvaluator together with this VM.
    /// </summary>
    DebuggerEvalResult IDebugExecution.EvaluateExpression(
        int frameIndex, string expression, DebuggerEvaluationPolicy policy) =>
        DebuggerExpressionEvaluator.Evaluate(this, frameIndex, expression, policy);

    /// <summary>
    /// Releases the retained last-thrown exception only when it is an object whose
    /// ExceptionProvenance is this exact error instance, compared by reference. Any other thrown
    /// value is kept. The field is reset to default after the release so a later call cannot
    /// release it a second time.
    /// </summary>
    internal void DiscardNativeDiagnostic(RuntimeError error)
    {
        if (!_lastThrownExceptionValue.IsObject ||
            !ReferenceEquals(_lastThrownExceptionValue.AsObject.ExceptionProvenance, error))
            return;
        ReleaseValue(_lastThrownExceptionValue);
        _lastThrownExceptionValue = default;
    }

    /// <summary>
    /// The adapter is created on first access and the same instance is returned on every later
    /// access.
    /// </summary>
    public ITelsarenExecution NativeExecution =>
        _nativeExecution ??= new VmExecutionAdapter(this);

    /// <summary>
    /// Marks the run ended first, so every completion callback that checks _hostedWebEnded returns
    /// early. It then abandons each in-flight event invocation from a ToArray copy rather than the
    /// live collection, swallowing any exception so that the remaining invocations are still
    /// abandoned. Last, it runs the transition abort to release a target page that never finished
    /// opening.
    /// </summary>
    private void AbandonHostedWebPageTransition()
    {
        _hostedWebEnded = true;
        foreach (var invocation in _hostedWebEventInvocations.ToArray())
        {
            try { invocation.Abandon(); }
            catch { }
        }
        _hostedWebTransitionAbort?.Invoke();
    }

    /// <summary>
    /// Host callback raised by NotifyHostedWebWorkAvailable to say the isolate should be pumped
    /// again.
    /// </summary>
    public System.Action? HostedWebWorkAvailable { get; set; }

    public bool IsHostedWebExecution => _hostedWebStarted && !_hostedWebEnded;

    public bool IsHostedWebStartupComplete => _hostedWebStartupComplete;

    public bool HasHostedWebWork
    {
        get
        {
            if (!_hostedWebStarted || _hostedWebEnded) return false;
            // An idle isolate has no stop request, no parked error, no callbacks, host events,
            // ready fibres, pending destructions or frames, and no shutdown request unless a
            // lifecycle event is still pending. When idle, work exists only if nothing is in
            // flight and there is a redirect, a queued activation, or unfinished startup. For
            // example, once startup has completed with an empty queue, the result is false.
            if (!_stopRequested && _hostedWebDeferredError is null &&
                (!(_webShutdownRequested || _gracefulShutdownRequested) ||
                 _hostedWebLifecycleOperationPending) && !HasPendingCallbacks &&
                !HasPendingHostEvents && !HasReadyFibres &&
                !_arc.HasPendingDestructions && _fp <= 0)
                return !_hostedWebLifecycleOperationPending && !_webPageTransitionInProgress &&
                       (_pendingOpeningWebPage.IsObject || HasQueuedWebPageActivation() ||
                        !_hostedWebStartupComplete);
            // Any stop request, parked error, shutdown request, queued item or live frame counts
            // as work, so the next pump can act on it.
            return true;
        }
    }

    public HostedWebExecutionResult StartHostedWebApplication()
    {
        // A second start throws instead of restarting.
        if (_hostedWebStarted)
            throw new InvalidOperationException("The hosted Web application has already been started.");

        // The whole startup runs under thread ownership, so a different worker that already owns
        // the isolate gets an exception instead of entering.
        return RunHostedWebOwned(() =>
        {
            try
            {
                // The App must be a global class named App that is not abstract and derives from
                // WebApplication; without one the start faults.
                var appClass = FindHostedWebApplicationClass();
                if (appClass is null)
                    return FaultHostedWeb(new RuntimeError(
                        "A hosted Web project must define a concrete App class that inherits WebApplication.",
                        SourceLocation.None,
                        ErrorCategory.InvalidArgument));

                // Constructs the App by calling its class value from native code with no
                // arguments. A non-object result is reported as a fault.
                var appValue = CallFromNative(Value.Class(appClass), []);
                if (!appValue.IsObject)
                    return FaultHostedWeb(new RuntimeError(
                        "The hosted Web App instance could not be created.", SourceLocation.None));

                // The flags are reset before Opening is dispatched, so the run already counts as
                // live hosted execution while the Opening handlers execute.
                _hostedWebStarted = true;
                _hostedWebEnded = false;
                _hostedWebStartupComplete = false;
                _hostedWebLifecycleOperationPending = false;
                _hostedWebShutdownInProgress = false;
                _hostedWebDeferredError = null;
                _webLifecycleRunning = true;
                SetApplicationInstance(appValue.AsObject);

                var commandLine = CreateCommandLineArgsArray();
                // The command-line array is retained only around the dispatch call and is released
                // in the finally block, whether the dispatch returns or throws.
                RetainValue(commandLine);
                try
                {
                    // Marked pending before dispatch. The completion clears the flag, stops on
                    // cancellation or on an error the App does not handle, and otherwise continues
                    // startup with the queued page activations.
                    _hostedWebLifecycleOperationPending = true;
                    BeginInvokeEventForHostedWeb(
                        appValue, "WebApplication", "Opening", new[] { commandLine },
                        (_, error, cancelled) =>
                    {
                        _hostedWebLifecycleOperationPending = false;
                        if (cancelled) return;
                        if (!HandleHostedLifecycleError(error)) return;
                        ContinueHostedStartup();
                    });
                }
                finally
                {
                    ReleaseValue(commandLine);
                }

                // If the Opening completion has already run and parked an unhandled error, Start
                // reports the fault at once instead of leaving it for the first pump.
                if (_hostedWebDeferredError is not null)
                {
                    var startupError = _hostedWebDeferredError;
                    _hostedWebDeferredError = null;
                    return FaultHostedWeb(startupError);
                }

                return DescribeHostedWebState();
            }
            catch (QuitException quit)
            {
                // A quit records its exit code and finishes gracefully. Unless a stop was
                // requested, that begins the Closing sequence rather than ending the run
                // immediately.
                ExitCode = quit.ExitCode;
                return FinishHostedWeb(graceful: true);
            }
            catch (RuntimeError error)
            {
                return FaultHostedWeb(error);
            }
            catch (InvalidCastException mismatch)
            {
                // An internal InvalidCastException is converted into a runtime error and faults
                // the run like any other error.
                return FaultHostedWeb(CreateInternalTypeMismatchError(mismatch));
            }
        });
    }

    public HostedWebExecutionResult PumpHostedWebApplication()
    {
        // Pumping before a successful start is a host error and throws.
        if (!_hostedWebStarted)
            throw new InvalidOperationException("The hosted Web application has not been started.");
        // After the run has ended, each pump returns Finished, or Faulted when _lastError is set,
        // without doing any work.
        if (_hostedWebEnded)
            return new HostedWebExecutionResult(
                _lastError is null ? HostedWebExecutionState.Finished : HostedWebExecutionState.Faulted,
                _lastError);

        return RunHostedWebOwned(() =>
        {
            try
            {
                // A stop request ends the run at once without the Closing events.
                if (_stopRequested)
                    return FinishHostedWeb(graceful: false);

                if (_hostedWebDeferredError is not null)
                {
                    var error = _hostedWebDeferredError;
                    _hostedWebDeferredError = null;
                    return FaultHostedWeb(error);
                }
                // Shutdown waits while a lifecycle event is pending, so that event's completion
                // can run first.
                if ((_webShutdownRequested || _gracefulShutdownRequested) &&
                    !_hostedWebLifecycleOperationPending)
                {
                    return FinishHostedWeb(graceful: true);
                }

                // Debugger commands and queued callbacks come first. The run may end or fault
                // inside those callbacks, so both conditions are checked again before host events
                // are handled.
                PumpDebuggerCommands();
                if (HasPendingCallbacks)
                    ProcessPendingCallbacks();
                if (_hostedWebEnded)
                    return DescribeHostedWebState();
                if (_hostedWebDeferredError is not null)
                {
                    var error = _hostedWebDeferredError;
                    _hostedWebDeferredError = null;
                    return FaultHostedWeb(error);
                }

                if (HasPendingHostEvents)
                    ProcessPendingHostEvents();
                // New page activations start only when no lifecycle event or page transition is
                // already in flight.
                if (!_hostedWebLifecycleOperationPending && !_webPageTransitionInProgress)
                    ProcessPendingHostedWebPageActivations();
                if (HasReadyFibres)
                    ProcessReadyFibres();
                if (_arc.HasPendingDestructions)
                    _arc.DrainDestructionQueue();

                // The interpreter loop runs only when frames are live, that is when _fp is greater
                // than zero.
                if (_fp > 0)
                    Run();

                // The stop, error and shutdown checks are repeated because the code run on this
                // turn may have requested any of them.
                if (_stopRequested)
                    return FinishHostedWeb(graceful: false);
                if (_hostedWebDeferredError is not null)
                {
                    var error = _hostedWebDeferredError;
                    _hostedWebDeferredError = null;
                    return FaultHostedWeb(error);
                }
                if ((_webShutdownRequested || _gracefulShutdownRequested) &&
                    !_hostedWebLifecycleOperationPending)
                {
                    return FinishHostedWeb(graceful: true);
                }
                return DescribeHostedWebState();
            }
            catch (QuitException quit)
            {
                ExitCode = quit.ExitCode;
                return FinishHostedWeb(graceful: true);
            }
            catch (RuntimeError error)
            {
                return FaultHostedWeb(error);
            }
            catch (InvalidCastException mismatch)
            {
                return FaultHostedWeb(CreateInternalTypeMismatchError(mismatch));
            }
        });
    }

    /// <summary>
    /// Public entry without an opening scope. It forwards to the private overload, passing null for
    /// that scope.
    /// </summary>
    public void BeginInvokeEventForHostedWeb(
        Value eventSource,
        string declaringTypeName,
        string eventName,
        Value[] args,
        Action<Value, RuntimeError?, bool> completion,
        CancellationToken cancellationToken = default) =>
        BeginInvokeEventForHostedWeb(
            eventSource, declaringTypeName, eventName, args, completion,
            cancellationToken, null);

    private void BeginInvokeEventForHostedWeb(
        Value eventSource,
        string declaringTypeName,
        string eventName,
        Value[] args,
        Action<Value, RuntimeError?, bool> completion,
        CancellationToken cancellationToken,
        WebPageOpeningScope? openingScope)
    {
        ArgumentNullException.ThrowIfNull(completion);
        // Hosted events may only begin on the VM thread; other threads get an exception.
        if (!IsOnVmThread)
            throw new InvalidOperationException(
                "Hosted Web events must begin on the isolate scheduler turn.");
        if (!eventSource.IsObject)
            throw new ArgumentException("An event source must be an Telsaren object.", nameof(eventSource));
        if (string.IsNullOrWhiteSpace(declaringTypeName))
            throw new ArgumentException("An event declaring type is required.", nameof(declaringTypeName));
        if (string.IsNullOrWhiteSpace(eventName))
            throw new ArgumentException("An event name is required.", nameof(eventName));

        var instance = eventSource.AsObject;
        var fieldName = EventRuntimeNames.EventField(declaringTypeName, eventName);
        // Handlers are stored in an array field named by EventRuntimeNames.EventField. If that
        // field is missing or is not an array, the event has no handlers, and the completion runs
        // at once with Nothing, no error and not cancelled.
        if (!instance.TryGetField(fieldName, out var eventValue) || !eventValue.IsArray)
        {
            completion(Value.NothingValue, null, false);
            return;
        }

        // The handlers are taken into a snapshot before the invocation starts, and null args
        // become an empty array.
        var handlerSnapshot = CaptureEventHandlerSnapshot(eventValue);
        new HostedWebEventInvocation(
            this, eventSource, handlerSnapshot, args ?? Array.Empty<Value>(), completion,
            cancellationToken, openingScope).Start();
    }

    /// <summary>
    /// Starts an Telsaren dispatch from the accepted snapshot of another hosted
    /// invocation.
    /// </summary>
    public void BeginInvokeEventSnapshotForHostedWeb(
        Value eventSource,
        IReadOnlyList<Value> handlerSnapshot,
        Value[] args,
        Action<Value, RuntimeError?, bool> completion)
    {
        ArgumentNullException.ThrowIfNull(completion);
        if (!IsOnVmThread)
            throw new InvalidOperationException(
                "Hosted Web events must begin on the isolate scheduler turn.");
        if (!eventSource.IsObject)
            throw new ArgumentException("An event source must be an Telsaren object.", nameof(eventSource));
        // The given list is copied, and each handler is retained once for the new invocation. No
        // opening scope or cancellation token is passed.
        var snapshot = handlerSnapshot.ToArray();
        foreach (var handler in snapshot) RetainValue(handler);
        new HostedWebEventInvocation(
            this, eventSource, snapshot, args, completion, default, null).Start();
    }

    private TelsarenClass? FindHostedWebApplicationClass()
    {
        // Only the global named App is considered. It must be a class, not abstract, and a
        // WebApplication subclass; otherwise null is returned.
        if (_globals.TryGetValue("App", out var value) && value.IsClass)
        {
            var candidate = value.AsClass;
            if (!candidate.IsAbstract && IsWebApplicationSubclass(candidate))
                return candidate;
        }
        return null;
    }

    private HostedWebExecutionResult DescribeHostedWebState()
    {
        // A finished run reports Finished, or Faulted when _lastError is set.
        if (_hostedWebEnded)
            return new HostedWebExecutionResult(
                _lastError is null ? HostedWebExecutionState.Finished : HostedWebExecutionState.Faulted,
                _lastError);
        if (HasHostedWebWork)
            return new HostedWebExecutionResult(HostedWebExecutionState.Ready);

        // With no work left, pending async operations or a pending lifecycle event give Waiting;
        // anything else gives Ready. For example, zero async ops and no pending event give Ready
        // even though HasHostedWebWork is false.
        return new HostedWebExecutionResult(_pendingAsyncOps > 0 || _hostedWebLifecycleOperationPending
            ? HostedWebExecutionState.Waiting
            : HostedWebExecutionState.Ready);
    }

    private HostedWebExecutionResult FinishHostedWeb(bool graceful)
    {
        // Calls made after the run has ended only report its state.
        if (_hostedWebEnded) return DescribeHostedWebState();

        // A graceful finish with no stop request only starts the asynchronous Closing sequence, so
        // the run stays live for now. Every other case finalises at once.
        if (graceful && !_stopRequested)
        {
            BeginHostedWebGracefulShutdown();
            return DescribeHostedWebState();
        }

        return FinaliseHostedWeb();
    }

    private HostedWebExecutionResult FinaliseHostedWeb()
    {
        try
        {
        }
        finally
        {
            // Every cleanup step sits in the finally block. The transition is abandoned first, so
            // pending callbacks see the run as ended before the page and App references are
            // released and the queues are cleared.
            AbandonHostedWebPageTransition();
            ReleaseActiveWebPage();
            ReleaseApplicationInstanceRetain();
            _applicationInstance = null;
            _webLifecycleRunning = false;

            _hostedWebEnded = true;
            _hostedWebLifecycleOperationPending = false;
            _hostedWebShutdownInProgress = false;
            ClearInitialHostEvents();
            ClearPendingHostEvents();
            ClearPendingWebPageActivations();
            // Queued destructions are drained and cycles collected after the references are
            // dropped. An exception from the host's ending hook is swallowed.
            if (_arc.HasPendingDestructions)
                _arc.DrainDestructionQueue();
            _arc.CollectCyclesAndDrain();
            try { WebApplicationLifecycleEnding?.Invoke(); } catch { }
        }

        return new HostedWebExecutionResult(
            _lastError is null ? HostedWebExecutionState.Finished : HostedWebExecutionState.Faulted,
            _lastError);
    }

    private void ContinueHostedStartup()
    {
        // Runs after the App's Opening completes. An ended run does nothing, a stop finalises at
        // once, a shutdown request begins graceful shutdown, and otherwise the queued page
        // activations are processed.
        if (_hostedWebEnded) return;
        if (_stopRequested)
        {
            FinaliseHostedWeb();
            return;
        }
        if (_webShutdownRequested || _gracefulShutdownRequested)
        {
            BeginHostedWebGracefulShutdown();
            return;
        }

        ProcessPendingHostedWebPageActivations();
    }

    /// <summary>
    /// A page whose Opening succeeded becomes the active page, as ActivateWebPageInternal makes it
    /// outside a hosted isolate; a failed Opening leaves the current page active.
    /// </summary>
    private void ShowHostedWebPage(TelsarenInstance page, Value pageValue, bool shown)
    {
        // A failed or cancelled Opening leaves the current page and its controls untouched. A host
        // exception from WebPageActivating is swallowed, so control openings still fire.
        if (!shown) return;
        SetActiveWebPage(pageValue.AsObject);
        try { WebPageActivating?.Invoke(page); } catch { }
        FireWebControlOpenings(page);
    }

    private void ProcessPendingHostedWebPageActivations()
    {
        // Nothing starts while a lifecycle event or page transition is in flight, or while
        // navigation is ending. The completion that clears those flags calls back in here.
        if (_hostedWebEnded || _hostedWebLifecycleOperationPending ||
            _webPageTransitionInProgress)
            return;
        if (WebNavigationEnding)
            return;

        // A redirect requested while a page is opening wins after that open
        // callback returns.
        if (_pendingOpeningWebPage.IsObject)
        {
            var redirect = _pendingOpeningWebPage;
            _pendingOpeningWebPage = default;
            try
            {
                BeginHostedWebPageTransition(redirect.AsObject, openingRedirect: true);
            }
            finally
            {
                ReleaseValue(redirect);
            }
            return;
        }

        // An empty queue marks startup complete, which stops HasHostedWebWork from forcing further
        // pumps.
        if (!TryDequeueWebPageActivation(out var className))
        {
            _hostedWebStartupComplete = true;
            return;
        }

        // An activation that throws clears the deferred navigation and routes the error through
        // the App. The host is then told that work is available in every case.
        try { ActivateWebPageByClassName(className); }
        catch (RuntimeError error)
        {
            ClearDeferredWebPageNavigation();
            HandleHostedLifecycleError(error);
        }
        NotifyHostedWebWorkAvailable();
    }

    private void BeginHostedWebPageTransition(
        TelsarenInstance page,
        bool openingRedirect = false)
    {
        // The target page is retained for the whole transition. transitionCompleted decides
        // whether the abort action, run when the run is abandoned, still has to release it.
        _webPageTransitionInProgress = true;
        var pageValue = Value.Obj(page);
        RetainValue(pageValue);
        var transitionCompleted = false;
        _hostedWebTransitionAbort = () =>
        {
            if (!transitionCompleted)
                ReleaseValue(pageValue);
        };
        // The current page must close first. If it declines or fails, the transition is dropped
        // and the target page is released.
        BeginHostedActivePageClosing(pageAllowedClosing =>
        {
            if (!pageAllowedClosing)
            {
                _hostedWebTransitionAbort = null;
                _webPageTransitionInProgress = false;
                ReleaseValue(pageValue);
                return;
            }

            try
            {
                // The transition flag is cleared when Opening begins. From here the pending
                // lifecycle flag holds back other work until Opened finishes.
                _webPageTransitionInProgress = false;
                _hostedWebTransitionAbort = null;
                _hostedWebLifecycleOperationPending = true;
                BeginInvokeEventForHostedWeb(
                    Value.Obj(page), "WebPage", "Opening", Array.Empty<Value>(),
                    (_, openingError, openingCancelled) =>
                    {
                        // An abandoned run returns at once; the abort action has already handled
                        // the release.
                        if (_hostedWebEnded) return;
                        // When the App has been released, the opening page is released too and the
                        // chain stops.
                        if (_applicationInstance is null)
                        {
                            _hostedWebLifecycleOperationPending = false;
                            ReleaseValue(pageValue);
                            return;
                        }

                        // The page becomes active only if Opening succeeded and was not cancelled.
                        ShowHostedWebPage(
                            page, pageValue, openingError is null && !openingCancelled);

                        // Returns false for no error. Otherwise it clears pending navigation,
                        // routes the error through the App and releases the page unless the App
                        // handled the error.
                        bool HandleLifecycleError(RuntimeError? lifecycleError)
                        {
                            if (lifecycleError is null)
                                return false;
                            _hostedWebLifecycleOperationPending = false; ClearDeferredWebPageNavigation();
                            transitionCompleted = HandleHostedLifecycleError(lifecycleError);
                            if (!transitionCompleted)
                                ReleaseValue(pageValue);
                            NotifyHostedWebWorkAvailable();
                            return true;
                        }

                        // A cancelled Opening is routed through the same error handling as a fault
                        // and uses the TaskFailure category.
                        if (openingCancelled)
                        {
                            // A cancelled Opening task is a fault, not a silent lifecycle stop.
                            _hostedWebLifecycleOperationPending = false; ClearDeferredWebPageNavigation();
                            transitionCompleted = HandleHostedLifecycleError(new RuntimeError(
                                "The initial WebPage's Opening task was cancelled.",
                                SourceLocation.None,
                                ErrorCategory.TaskFailure));
                            if (!transitionCompleted)
                                ReleaseValue(pageValue);
                            NotifyHostedWebWorkAvailable();
                            return;
                        }
                        if (HandleLifecycleError(openingError))
                            return;
                        // The page is no longer active, so it closed or navigated away during
                        // Opening. When navigation is ending, application shutdown is requested;
                        // otherwise navigation is cancelled.
                        if (!ReferenceEquals(_activeWebPage, page))
                        {
                            _hostedWebLifecycleOperationPending = false;
                            if (WebNavigationEnding) { ReleaseValue(pageValue); RequestWebApplicationShutdown(); NotifyHostedWebWorkAvailable(); return; }
                            // A page may close itself while its Opening work is in
                            // flight. That cancels navigation.
                            ClearDeferredWebPageNavigation();
                            ReleaseValue(pageValue);
                            NotifyHostedWebWorkAvailable();
                            return;
                        }
                        // A redirect requested during Opening starts a new transition at once.
                        // Both the current target and the redirect value are released afterwards.
                        if (_pendingOpeningWebPage.IsObject)
                        {
                            var redirect = _pendingOpeningWebPage;
                            _pendingOpeningWebPage = default;
                            _hostedWebLifecycleOperationPending = false;
                            transitionCompleted = true;
                            try { BeginHostedWebPageTransition(redirect.AsObject, openingRedirect: true); }
                            finally
                            {
                                ReleaseValue(pageValue);
                                ReleaseValue(redirect);
                                NotifyHostedWebWorkAvailable();
                            }
                            return;
                        }
                        // Final step after Opened. It drops the opening scope, then follows any
                        // stop, redirect, or queued activation.
                        void CompleteOpened()
                        {
                            _hostedWebLifecycleOperationPending = false;
                            _webPageOpeningScope = null; // event scope no longer needed
                            transitionCompleted = true;
                            {
                                if (_stopRequested || WebNavigationEnding)
                                {
                                    ReleaseValue(pageValue);
                                    return;
                                }

                                if (_pendingOpeningWebPage.IsObject)
                                {
                                    var redirect = _pendingOpeningWebPage;
                                    _pendingOpeningWebPage = default;
                                    try
                                    {
                                        BeginHostedWebPageTransition(
                                            redirect.AsObject, openingRedirect: true);
                                    }
                                    finally { ReleaseValue(pageValue); ReleaseValue(redirect); }
                                    return;
                                }

                                // A page reached by redirect skips the Deactivating and Activated
                                // host notifications and goes straight on to the queued
                                // activations.
                                if (openingRedirect)
                                {
                                    ReleaseValue(pageValue);
                                    ProcessPendingHostedWebPageActivations();
                                    return;
                                }

                                ReleaseValue(pageValue);
                                try { WebPageDeactivating?.Invoke(page); } catch { }
                                try { WebPageActivated?.Invoke(page); } catch { }
                                ProcessPendingHostedWebPageActivations();
                            }
                        }

                        // Opened fires only after a successful Opening, and the lifecycle flag
                        // stays set until its completion.
                        BeginInvokeEventForHostedWeb(
                            Value.Obj(page), "WebPage", "Opened", Array.Empty<Value>(),
                            (_, openedError, openedCancelled) =>
                        {
                            if (_hostedWebEnded) return;
                            if (openedCancelled)
                            {
                                _hostedWebLifecycleOperationPending = false; ClearDeferredWebPageNavigation();
                                transitionCompleted = HandleHostedLifecycleError(new RuntimeError(
                                    "The initial WebPage's Opened task was cancelled.",
                                    SourceLocation.None,
                                    ErrorCategory.TaskFailure));
                                if (!transitionCompleted)
                                    ReleaseValue(pageValue);
                                NotifyHostedWebWorkAvailable();
                                return;
                            }
                            if (HandleLifecycleError(openedError))
                            {
                                return;
                            }
                            // The page lost active status during Opened, so the transition ends
                            // without notifications and deferred navigation is cleared.
                            if (!ReferenceEquals(_activeWebPage, page))
                            {
                                _hostedWebLifecycleOperationPending = false; ClearDeferredWebPageNavigation();
                                transitionCompleted = true;
                                ReleaseValue(pageValue);
                                NotifyHostedWebWorkAvailable();
                                return;
                            }
                            _webPageTransitionInProgress = false;
                            _hostedWebTransitionAbort = null;
                            CompleteOpened();
                        });
                    });
            }
            catch (Exception error)
            {
                // Any exception thrown while starting Opening releases the page and routes the
                // error through the App. It also requests a stop and notifies the host with a
                // Deactivating for the page and an Activated of null.
                _hostedWebTransitionAbort = null;
                _webPageTransitionInProgress = false;
                ReleaseValue(pageValue);
                ClearDeferredWebPageNavigation();
                HandleHostedLifecycleError(error as RuntimeError ?? new RuntimeError(
                    $"The initial Web page could not be shown: {error.Message}",
                    SourceLocation.None,
                    ErrorCategory.TaskFailure));
                _stopRequested = true;
                try { WebPageDeactivating?.Invoke(page); } catch { }
                try { WebPageActivated?.Invoke(null!); } catch { }
                NotifyHostedWebWorkAvailable();
            }
        });
    }

    private void BeginHostedActivePageClosing(Action<bool> completion)
    {
        // With no active page the completion runs synchronously with true.
        if (_activeWebPage is null)
        {
            completion(true);
            return;
        }

        var current = _activeWebPage;
        // The host is told the page is deactivating, and the active-page retain is released before
        // Closing is dispatched.
        NotifyWebPageDeactivating(current);
        var currentValue = Value.Obj(current);
        ReleaseActiveWebPage();

        _hostedWebLifecycleOperationPending = true;
        BeginInvokeEventForHostedWeb(
            currentValue,
            "WebPage",
            "Closing",
            Array.Empty<Value>(),
            (_, closingError, cancelled) =>
            {
                if (_hostedWebEnded) return;
                _hostedWebLifecycleOperationPending = false;
                // A cancelled Closing requests application shutdown. Either a cancellation or an
                // error clears deferred navigation. Only a Closing that completed without error
                // lets the transition go ahead.
                if (cancelled) RequestWebApplicationShutdown();
                if (cancelled || closingError is not null) ClearDeferredWebPageNavigation();
                if (!cancelled) HandleHostedLifecycleError(closingError);
                completion(!cancelled && closingError is null);
            });
    }

    private void BeginHostedWebGracefulShutdown()
    {
        // Shutdown starts only once and never while another lifecycle event or page transition is
        // pending. Pump calls again after those finish.
        if (_hostedWebEnded || _hostedWebShutdownInProgress ||
            _hostedWebLifecycleOperationPending || _webPageTransitionInProgress)
            return;
        _hostedWebShutdownInProgress = true;

        // The page's answer to Closing is ignored here, so shutdown goes ahead either way.
        BeginHostedActivePageClosing(_ =>
        {
            // With no App left, or with a parked error, that error is reported and the run is
            // finalised without the App's Closing.
            if (_applicationInstance is null || _hostedWebDeferredError is not null)
            {
                var pending = _hostedWebDeferredError;
                if (pending is not null)
                {
                    _hostedWebDeferredError = null;
                    ReportRuntimeError(pending);
                }
                FinaliseHostedWeb();
                return;
            }

            _hostedWebLifecycleOperationPending = true;
            BeginInvokeEventForHostedWeb(
                Value.Obj(_applicationInstance),
                "WebApplication",
                "Closing",
                Array.Empty<Value>(),
                (_, appClosingError, cancelled) =>
                {
                    if (_hostedWebEnded) return;
                    _hostedWebLifecycleOperationPending = false;
                    // A cancelled App Closing does not keep the run alive; the run is finalised in
                    // every case. An unhandled error is reported first.
                    if (!cancelled && !HandleHostedLifecycleError(appClosingError))
                    {
                        var error = _hostedWebDeferredError;
                        if (error is not null)
                        {
                            _hostedWebDeferredError = null;
                            ReportRuntimeError(error);
                        }
                    }
                    FinaliseHostedWeb();
                });
        });
    }

    private bool HandleHostedLifecycleError(RuntimeError? error)
    {
        // No error counts as handled.
        if (error is null)
            return true;

        var app = _applicationInstance;
        // When the App's unhandled-exception event consumes the error, the last error and its call
        // stack are cleared and the lifecycle carries on.
        if (app is not null && TryFireUnhandledException(app, error))
        {
            _lastError = null;
            _lastErrorCallStack = Array.Empty<DebugFrame>();
            return true;
        }

        // Otherwise the error is parked and the host is asked to pump, which faults the run.
        _hostedWebDeferredError = error;
        NotifyHostedWebWorkAvailable();
        return false;
    }

    private HostedWebExecutionResult FaultHostedWeb(RuntimeError error)
    {
        // The error is reported before a non-graceful finish, so the result it returns is Faulted.
        ReportRuntimeError(error);
        return FinishHostedWeb(graceful: false);
    }

    private T RunHostedWebOwned<T>(Func<T> action)
    {
        var previousOwner = _ownerThreadId;
        // The same thread may re-enter, because the previous owner is restored on exit. For
        // example, owner 0 becomes the current id during the call and 0 again afterwards.
        if (previousOwner != 0 && previousOwner != Environment.CurrentManagedThreadId)
            throw new InvalidOperationException(
                "The VM isolate is already owned by another scheduler worker.");
        _ownerThreadId = Environment.CurrentManagedThreadId;
        try { return action(); }
        finally { _ownerThreadId = previousOwner; }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void NotifyHostedWebWorkAvailable()
    {
        // Signals only while the hosted run is live. Host exceptions are swallowed.
        if (!_hostedWebStarted || _hostedWebEnded) return;
        try { HostedWebWorkAvailable?.Invoke(); }
        catch
        {
            // A host failure must not strand this isolate as permanently busy.
        }
    }

    public TelsarenTask CreateTaskForHost() => CreateTask();

    /// <summary>
    /// Whether a hosted event invocation is still executing one of the handlers
    /// in the snapshot captured at delivery.
    /// </summary>
    public bool IsExecutingEventHandlerForHost(
        Value source,
        IReadOnlyList<Value> handlerSnapshot)
    {
        if (!source.IsObject) return false;
        foreach (var handler in handlerSnapshot)
        {
            if (!handler.IsBoundMethod) continue;
            // For each bound-method handler, every frame from 0 to _fp-1 is checked for one whose
            // closure is that method and whose stack slot at BP equals the source. Other handler
            // kinds are skipped.
            for (var i = 0; i < _fp; i++)
            {
                ref var frame = ref _frames[i];
                if (ReferenceEquals(frame.Closure, handler.AsBoundMethod.Method) &&
                    _stack[frame.BP].Equals(source))
                    return true;
            }
        }
        return false;
    }

    /// <summary>Whether the hosted desktop application stays alive with no
    /// visible windows. Set by hosts.</summary>
    public bool KeepAliveAfterLastWindow { get; set; }

    /// <summary>Begins the desktop application shutdown lifecycle. A declining
    /// application event leaves the application open.</summary>
    public Func<bool>? TryBeginDesktopApplicationShutdown { get; set; }

    /// <summary>Runs after the application instance has been disposed during
    /// controlled shutdown.</summary>
    public Action? DesktopApplicationLifecycleEnding { get; set; }

    /// <summary>Dispatches window appearance changes. Wired by the desktop host.</summary>
    public Action? WindowAppearanceChangedDispatcher { get; set; }

    // ---- Hosted Web activations -------------------------------------------
    public Action? WebApplicationLifecycleEnding { get; set; }
    public Action<TelsarenInstance>? WebPageActivating { get; set; }
    public Action<TelsarenInstance>? WebPageDeactivating { get; set; }

    /// <summary>Dispatches control opening callbacks through the host.</summary>
    public Action<TelsarenInstance, Action<RuntimeError?>>? WebControlOpeningsDispatcher { get; set; }
    public Action<TelsarenInstance>? WebPageActivated { get; set; }

    /// <summary>Host session context. The VM subscribes to its identity
    /// changes while it is attached.</summary>
    public IWebSessionContext? WebSessionContext
    {
        get => _webSessionContext;
        set
        {
            // Assigning the same context again does nothing, which avoids a second subscription.
            // The old context is unsubscribed before the new one is subscribed.
            if (ReferenceEquals(_webSessionContext, value)) return;
            if (_webSessionContext is not null)
                _webSessionContext.IdentityChanged -= OnWebSessionIdentityChanged;
            _webSessionContext = value;
            if (_webSessionContext is not null)
                _webSessionContext.IdentityChanged += OnWebSessionIdentityChanged;
        }
    }
    public IWebApplicationServices? WebApplicationServices { get; set; }
    public IBlockingOperationScheduler? BlockingOperationScheduler { get; set; }
    public ILocalisationProvider? LocalisationProvider { get; set; }

    public string? ResourceRootDirectory { get; set; }

    public Telsaren.VM.Hosting.MobileStoragePaths? MobileStoragePaths { get; set; }

    /// <summary>
    /// Runtime configuration for this isolate's Worker catalogue. Setting it
    /// reloads the deployed worker manifest.
    /// </summary>
    public Telsaren.WorkerProtocol.WorkerRuntimeConfiguration? WorkerRuntimeConfiguration
    {
        get => _workerRuntimeConfiguration;
        set
        {
            // The catalogue is configured before the value is stored, so a failing manifest load
            // propagates and leaves the stored configuration unchanged.
            ConfigureWorkerCatalogue(value);
            _workerRuntimeConfiguration = value;
        }
    }

    private void ConfigureWorkerCatalogue(
        Telsaren.WorkerProtocol.WorkerRuntimeConfiguration? configuration)
    {
        Telsaren.WorkerProtocol.WorkerManifest? manifest = null;
        if (configuration is not null)
        {
            try
            {
                // Only a manifest_missing error is tolerated, and it leaves the catalogue empty.
                // Any other protocol error propagates to the caller.
                manifest = Telsaren.WorkerProtocol.WorkerDeployment.LoadManifest(
                    configuration.DeploymentRoot);
            }
            catch (Telsaren.WorkerProtocol.WorkerProtocolException ex) when (
                ex.Code == "manifest_missing")
            {
                // A host may be present before its first Worker image is
                // deployed. Any declared identifier remains unavailable.
            }
        }
        // Identity instances are built before any old entry is removed. Each one carries project
        // id, name and identifier fields and is tracked by the VM.
        var identities = manifest?.Workers.Select(worker =>
        {
            var instance = new TelsarenInstance(_workerProjectClass!);
            TrackInstance(instance);
            instance.SetField("$projectId", Value.Str(worker.ProjectId));
            instance.SetField("$name", Value.Str(worker.Name));
            instance.SetField("$identifier", Value.Str(worker.Identifier));
            return (worker.Identifier, Value.Obj(instance));
        }).ToArray() ?? Array.Empty<(string, Value)>();
        // Every previously published identifier is set to Nothing and then removed. For example,
        // with old {a, b} and new {b, c}, a and b are cleared and b and c are set again. A null
        // configuration leaves the table empty.
        foreach (var oldIdentifier in _configuredWorkerIdentifiers)
        {
            // A superseding host image must not leak the previous shared table.
            SetSharedFieldValue(_workersClass!, oldIdentifier, Value.NothingValue);
            _workersClass!.SharedFields.Remove(oldIdentifier);
        }
        _configuredWorkerIdentifiers.Clear();
        foreach (var (identifier, identity) in identities)
        {
            SetSharedFieldValue(_workersClass!, identifier, identity);
            _configuredWorkerIdentifiers.Add(identifier);
        }
    }

    private bool HasPendingHostEvents => !_pendingHostEvents.IsEmpty;
    internal bool HasPendingCallbacks => !_pendingCallbacks.IsEmpty;
    internal bool HasPendingLifecycleCallbacks => !_pendingLifecycleCallbacks.IsEmpty;
    public bool HasExecutionEnded => _synchronousCallbacksExecutionEnded;
    private bool HasReadyFibres => !_readyFibres.IsEmpty;
    public long InstructionsExecuted { get; private set; }
    /// <summary>Hard ceiling on objects the VM may track in a single run.
    /// Negative values are rejected.</summary>
    public int MaxTrackedObjects
    {
        get => _maxTrackedObjects;
        // Negative values throw; zero is accepted.
        set { if (value < 0) throw new ArgumentOutOfRangeException(nameof(value)); _maxTrackedObjects = value; }
    }
    /// <summary>Objects currently tracked by the VM.</summary>
    public int TrackedObjectCount => _arc.TrackedObjectCount;
    /// <summary>The most objects the VM has ever simultaneously tracked.</summary>
    public int TrackedObjectHighWaterMark => _arc.TrackedObjectHighWaterMark;

    /// <summary>Unwinds the self/eventSelfFp save stack to the target depth.</summary>
    private void RestoreEventContextDepth(int depth)
    {
        // Pops the self and event-frame stacks in lockstep until the depth matches. Each current
        // self is released before it is replaced. A depth at or above the count does nothing.
        while (_selfSaveStack.Count > depth)
        {
            ReleaseValue(_currentSelf);
            _currentSelf = _selfSaveStack.Pop();
            _eventSelfFp = _eventSelfFpStack.Pop();
        }
    }
    public IDebugger? Debugger { get; set; }
    /// <summary>Host hook that wraps a debugger property evaluation.</summary>
    public Func<Func<Value>, Value>? DebugPropertyInvoker { get; set; }
    /// <summary>Host hook invoked before compiling each source program.</summary>
    public Action? SourceCompilationSetup { get; set; }

    public bool IsRunning { get; private set; }

    /// <summary>Value returned for the Telsaren version. Blank values fall back
    /// to the default version.</summary>
    public string TelsarenVersion
    {
        get => _telsarenVersion;
        // A blank value such as "  " selects the default version, and " 1.2 " is stored as "1.2".
        set => _telsarenVersion = string.IsNullOrWhiteSpace(value) ? DefaultTelsarenVersion : value.Trim();
    }

    /// <summary>The application version, decomposed into major, minor and
    /// patch parts.</summary>
    public int AppMajorVersion { get; set; }
    public int AppMinorVersion { get; set; }
    public int AppPatchVersion { get; set; }
    /// <summary>The application's supported locale identifiers. Blank entries
    /// are dropped and the rest are trimmed.</summary>
    public string[] AppSupportedLocaleIdentifiers
    {
        get => _appSupportedLocaleIdentifiers;
        // Null becomes an empty array. For example, [" en-GB ", "", "fr"] is stored as ["en-GB",
        // "fr"].
        set => _appSupportedLocaleIdentifiers = value is null
            ? Array.Empty<string>()
            : value.Where(identifier => !string.IsNullOrWhiteSpace(identifier))
                .Select(identifier => identifier.Trim()).ToArray();
    }
    public IProfileSink? ProfileSink { get; set; }
    public void ConfigureExecutionProfile(VMExecutionProfile profile)
    {
        ExecutionProfile = profile;
        // Stack bounds checks are enabled only for the Debug profile and disabled for any other
        // profile.
        EnableStackBoundsChecks = profile == VMExecutionProfile.Debug;
    }

    /// <summary>Exit code from the most recent <see cref="Run"/> call (or last
    /// invocation, if currently running). Default 0 when execution ended without
    /// calling <c>Sys.exit</c>.</summary>
    public int ExitCode { get; private set; }

    /// <summary>Most recent runtime error, or <c>null</c> if the last run
    /// succeeded.</summary>
    public RuntimeError? LastError => _lastError;

    /// <summary>Call stack captured when <see cref="LastError"/> was set.</summary>
    public IReadOnlyList<DebugFrame> LastErrorCallStack => _lastErrorCallStack;

    /// <summary>True iff <see cref="RequestStop"/> was called.</summary>
    public bool IsStopRequested => _stopRequested;
    private volatile bool _stopRequested;
    private int _maxTrackedObjects;

    private int _ignoreStopRequestedDepth;
    private int _debuggerPauseDepth;
    public bool IsPausedInDebugger => Volatile.Read(ref _debuggerPauseDepth) > 0;

    public int FrameCount => _fp;

    /// <summary>Returns the display name of the currently executing method, or "" if no call frame.</summary>
    public string GetCurrentMethodName()
    {
        // The executing frame is the top one at _fp - 1. With no frames the result is an empty
        // string.
        if (_fp <= 0) return "";
        return GetFunctionDisplayName(_frames[_fp - 1].Closure.Function);
    }

    private volatile int _attention;
    /// <summary>
    /// The values 1 and 2 are powers of two, so each occupies its own bit of _attention.
    /// </summary>
    private const int AttentionArc = 1;
    private const int AttentionStop = 2;

    // ---- Hosted Web navigation ---------------------------------------------
    private WebPageOpeningScope? _webPageOpeningScope;
    private WebPageOpeningScope? _executingWebPageOpening;

    /// <summary>Queued page request from an Opening handler.</summary>
    private Value _pendingOpeningWebPage;

    private int _webPageRedirectCount;
    private const int MaxWebPageRedirects = 32;

    private Value _currentSelf;
    private bool _hostedWebRequestServiceMode;
    internal readonly ArcManager _arc;

    /// <summary>
    /// Host-provided input callback ($input). When set, replaces Console.ReadLine.
    /// </summary>
    public Func<string>? OnInput;

    public event Action<string>? OnOutput;
    public event Action<TelsarenInstance, string, int>? NativeEventHandlersChanged;
    public Func<bool>? IsDarkModeProvider { get; set; }
    public event Action<string>? OnErrorOutput;
    public event Action? ExecutionEnded;

    /// <summary>
    /// Ended-session message constants: the default text and a maximum length of 512.
    /// </summary>
    public const string DefaultWebSessionEndedMessage = "The application has closed.";
    public const int MaximumWebSessionEndedMessageLength = 512;
}
